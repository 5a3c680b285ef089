using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using BelviLix.Plugins.Application.Views;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.Spaces;

namespace BelviLix.Plugins.Application.Space
{
    // Connects the room selection tool, which serves each project's spaces as XML under the customer's download address.
    public class SpaceConnectionModule
    {
        public Task<SpaceProject> GetSpacesFromRoomVisualizationTool(string username, string password, string projectId)
        {
            return Task.Run(() =>
            {
                using (var client = new WebClient { Credentials = new NetworkCredential(username, password) })
                {
                    return XmlSerializeUtils.DeserializeObject<SpaceProject>(client.DownloadString(CustomerData.CustomerSpecificData.XMLDownloadUrl + projectId + ".xml"));
                }
            });
        }

        // True when the user goes on without the products that could not be imported.
        public bool ShowErrorViewForFailedProducts(List<string> failedProducts)
        {
            return new WarningView { DataContext = "These products could not be imported:\n\n" + string.Join("\n", failedProducts) }.ShowDialog() == true;
        }
    }
}
