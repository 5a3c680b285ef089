namespace BelviLix.Plugins.Application.Properties
{
    using System.Globalization;
    using System.Resources;

    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager => resourceMan ?? (resourceMan = new ResourceManager("BelviLix.Plugins.Application.Properties.Resources", typeof(Resources).Assembly));

        internal static CultureInfo Culture { get; set; }

        internal static string RoomSelTypeSpaceText => ResourceManager.GetString("RoomSelTypeSpaceText", Culture);

        internal static string RoomSelTypeLineRevitText => ResourceManager.GetString("RoomSelTypeLineRevitText", Culture);

        internal static string RoomSelTypeRectText => ResourceManager.GetString("RoomSelTypeRectText", Culture);

        internal static string RoomSelTypeLineText => ResourceManager.GetString("RoomSelTypeLineText", Culture);
    }
}
