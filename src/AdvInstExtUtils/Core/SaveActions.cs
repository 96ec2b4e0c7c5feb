using System;

namespace Selbedex.AdvInstExtUtils.Core
{
    /// <summary>
    /// Stores changes the user can make through the Visual Studio GUI
    /// </summary>
    public enum SaveActions
    {
        ProductName = 0,
        Version = 1,
        Manufacturer = 2,
        UrlAboutInfo = 3,
        UrlUpdateInfo = 4,
        UrlHelp = 5,
        TelephoneHelp = 6,
        Contact = 7,
        Comments = 8,
        Icon = 9,
        Platforms = 10,
        Files = 11,
    }
}
