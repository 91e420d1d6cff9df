/*
 * Shared constants naming the service, client and updater components, the updater subfolder, and
 * the service port.
 */
namespace TalraNix.Shared.Constants
{
    public static class AppConstants
    {
        public const int ServicePort = 9700;
        public const string ServiceName = "service";
        public const string ClientName = "client";
        public const string UpdaterName = "talranix.Updater";
        public const string UpdaterSubDir = "Updater";
    }
}
