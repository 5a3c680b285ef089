/*
 * Plain holder for login input and the texts the dialog shows, filled by its caller.
 */
using Welvidor.WPFAPI.ViewModels;

namespace BelviLix.Plugins.Application.ViewModels
{
    public class LoginViewModel : VMBase
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        public string Title { get; set; }

        public string Information { get; set; }

        public LoginViewModel()
        {
        }
    }
}
