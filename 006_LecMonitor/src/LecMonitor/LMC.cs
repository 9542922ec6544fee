namespace LecMonitor
{
    public class LMC
    {
        /// <summary>
        /// Result codes of the LEC client calls; ECUtils.DisplayErr names each one. The values the
        /// LECBroadcast client returns (Broadcast.Error_*) sit at the same numbers: Connect 3,
        /// ClientId 4, InvalidPersistState 5, HostName 8, LicenseUnavailable 21,
        /// LicenseAccessDenied 22, Exception 23; 6 and 7 are unused.
        /// </summary>
        public enum LMC_ERR : uint
        {
            NoError                 = 0,
            AccessDenied            = 1,
            CommunicationLink       = 2,
            Connect                 = 3,
            ClientId                = 4,
            InvalidPersistState     = 5,
            HostName                = 8,
            InvalidParameter        = 9,
            NetworkConnection       = 10,
            BroadCastItemNotFound   = 11,
            BroadCastItemLocation   = 12,
            RemoteAccess            = 13,
            LocalAccess             = 14,
            BroadCastType           = 15,
            Event                   = 16,
            NotAvailable            = 17,
            Cancelled               = 18,
            Aborting                = 19,
            Aborted                 = 20,
            LicenseUnavailable      = 21,
            LicenseAccessDenied     = 22,
            Exception               = 23,
            Timeout                 = 24,
            NoData                  = 25,
            DataExists              = 26,
            LaserFile               = 27,
            RemoteFile              = 28,
            StateError              = 29,
            NotFound                = 30,
            BufferFull              = 31
        }
    }
}
