/*
 * A standalone program that registers the same 64-bit Excel XLL add-in for the current user. Main
 * scans the Office version subkeys under HKCU. For each version, WriteRegistry writes the add-in
 * path into the first free OPEN slot of its Excel\Options key, unless an OPEN value already names
 * the add-in. Success or the error text is reported in a message box.
 */
using System;
using Microsoft.Win32;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace RegisterAddin
{
    static class Module1
    {

        [STAThread()]
        public static void Main()
        {
            try
            {
                var regkeys = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Office\");
                var regnames = regkeys.GetSubKeyNames();
                regkeys.Close();
                foreach (var office in regnames)
                {
                    if (office.Contains(".0"))
                        WriteRegistry(office);
                }

                // Shown whenever no exception occurred, even if no version had an Excel\Options
                // key and nothing was written.
                Interaction.MsgBox("Addin Registered", MsgBoxStyle.OkOnly);
            }
            catch (Exception ex)
            {
                Interaction.MsgBox(ex.Message, MsgBoxStyle.OkOnly);
            }
        }

        private static void WriteRegistry(string ExcelVersion)
        {
            // Versions without an Excel\Options key return null here and are skipped; the key is
            // not created for them.
            var regKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Office\" + ExcelVersion + "\\Excel\\Options");
            if (regKey is not null)
            {
                int slot = 0;
                string slotnum = slot.ToString();
                string ok = "no";
                string progfiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                progfiles = progfiles.Replace(" (x86)", "");
                if (slot == 0)
                    slotnum = "";
                do
                {
                    foreach (string name in regKey.GetValueNames())
                    {
                        if (name.StartsWith("OPEN") && regKey.GetValue(name).ToString().ToLower().Contains("the analyser"))
                        {
                            regKey.Close();
                            return;
                        }
                    }

                    // Example: if OPEN and OPEN1 hold other add-ins, the first two passes find
                    // them in use and the third pass writes OPEN2. That pass sets ok to "yes",
                    // which ends the loop.
                    if (Operators.CompareString(regKey.GetValue("OPEN" + slotnum, "").ToString(), "", false) == 0)
                    {
                        var newKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Office\" + ExcelVersion + "\\Excel\\Options");
                        // The stored path is wrapped in double quotes because it contains spaces.
                        newKey.SetValue("OPEN" + slotnum, "\"" + progfiles + "\\The Analyser\\Excel AddIns\\The Analyser-AddIn64-packed.xll\"");
                        newKey.Close();
                        ok = "yes";
                    }

                    slot = slot + 1;
                    slotnum = slot.ToString();
                }
                while (ok != "yes");
                regKey.Close();
            }
        }
    }
}
