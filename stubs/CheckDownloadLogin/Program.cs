// Stand-in for CheckDownloadLogin.exe, the sign-in check that the tray program runs from
// %APSTHOME% before CheckUpdate downloads. A sign-in service is not rebuilt here: this plain
// stand-in always answers signed in (exit code 0).
namespace CheckDownloadLogin
{
    class Program
    {
        static int Main(string[] args)
        {
            return 0;
        }
    }
}
