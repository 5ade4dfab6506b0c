using System;

namespace DBRepairCore {
    /// <summary>
    /// Flags the native engine returns from DiagnoseAndRepairFileProblems. The Controller sends
    /// 8 (DB_CORRUPTION) and 16 (DB_ASSERTION) on to the hard recovery.
    /// </summary>
    [Flags]
    public enum QBFD_ERRORS : ulong {
        QBFD_ERROR_DB_CORRUPTION = 8,
        QBFD_ERROR_DB_ASSERTION = 16,
        QBFD_ERROR_BEYOND_EOF = 32,
        QBFD_ERROR_AFTER_BEYOND_EOF = 64,
        QBFD_ERROR_DB_FILE_EXTENSION_CORRUPT_PADDING = 128,
        QBFD_ERROR_BIT_FIELD_CORRUPTION = 256,
        QBFD_ERROR_CORRUPT_DB_LIVING_IN_VALID_QBW_FILE = 512
    }
}
