// Stand-in for HydraCompanySetting.exe, which the tray program runs beside itself with
// -getmanualupdate to learn the company setting. The setting is stored in HydraCompanySetting.txt
// beside this program: "true" (manual update allowed) exits 0, "false" (it is not) exits 1; with
// no stored setting it exits 2, which the tray program takes as no setting.
using System;
using System.IO;

namespace HydraCompanySetting
{
    class Program
    {
        static int Main(string[] args)
        {
            String file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HydraCompanySetting.txt");
            String value = File.Exists(file) ? File.ReadAllText(file).Trim() : String.Empty;
            if (String.Compare(value, "true", true) == 0)
            {
                return 0;
            }
            if (String.Compare(value, "false", true) == 0)
            {
                return 1;
            }
            return 2;
        }
    }
}
