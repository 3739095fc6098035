/*
 * Exit codes for the program: 0 success, 1 not found, 2 error.
 */
namespace Belravio.MFind {
    /// <summary>
    /// プログラムの終了コード。
    /// </summary>
    internal enum ExitCode {
        Success = 0,
        NotFound = 1,
        Error = 2,
    }

}
