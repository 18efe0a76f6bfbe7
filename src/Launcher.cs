/*
 * Registers two ActiveX control files from the program's own folder for the current user, then
 * starts the game executable from that folder. Main first confirms that every required file is
 * present, then calls RegisterOcx once per control, then launches PS2.exe. RegisterOcx reads each
 * file's type library and writes TypeLib, CLSID and ProgID keys under
 * HKEY_CURRENT_USER\Software\Classes, so no administrator rights are needed. A registration error
 * only produces a warning, but a missing file or a failed launch ends with exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using Microsoft.Win32;

internal class Launcher
{
    /// <summary>
    /// Returns an HRESULT; any nonzero value, including success codes other than zero, is treated
    /// as failure.
    /// </summary>
    [DllImport("oleaut32.dll", CharSet = CharSet.Unicode)]
    private static extern int LoadTypeLibEx(string szFile, int regKind, out ITypeLib pptlib);

    private static void RegisterOcx(string ocx)
    {
        ITypeLib lib;
        int hr = LoadTypeLibEx(ocx, 0, out lib);
        if (hr != 0)
            throw new Exception("LoadTypeLibEx failed 0x" + hr.ToString("X8") + " : " + ocx);

        string name, docs, helpFile;
        int helpId;
        // Index -1 asks for the library's own documentation; its name becomes the prefix of every
        // ProgID built below.
        lib.GetDocumentation(-1, out name, out docs, out helpId, out helpFile);

        IntPtr pLib;
        lib.GetLibAttr(out pLib);
        Guid libId = (Guid)Marshal.PtrToStructure(pLib, typeof(Guid));
        // In TLIBATTR the 16-byte GUID, the LCID and the SYSKIND come first, so the major and
        // minor version words sit at offsets 24 and 26.
        short majorVersion = Marshal.ReadInt16(pLib, 24);
        short minorVersion = Marshal.ReadInt16(pLib, 26);
        // The attribute block is released as soon as the GUID and versions have been copied out;
        // pLib must not be read after this.
        lib.ReleaseTLibAttr(pLib);
        // Versions are written in decimal, so major 1 and minor 2 give TypeLib\{GUID}\1.2 under
        // the per-user Classes key.
        string libKey = "TypeLib\\{" + libId.ToString().ToUpper() + "}\\" + majorVersion + "." + minorVersion;
        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + libKey))
            if (k != null) k.SetValue(null, name);
        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + libKey + "\\0\\win32"))
            if (k != null) k.SetValue(null, ocx);
        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + libKey + "\\FLAGS"))
            if (k != null) k.SetValue(null, 0, RegistryValueKind.DWord);

        int infoCount = lib.GetTypeInfoCount();
        for (int i = 0; i < infoCount; i++)
        {
            ITypeInfo t;
            lib.GetTypeInfo(i, out t);
            if (t == null) continue;
            IntPtr pTa;
            t.GetTypeAttr(out pTa);
            var ta = (System.Runtime.InteropServices.ComTypes.TYPEATTR)Marshal.PtrToStructure(pTa, typeof(System.Runtime.InteropServices.ComTypes.TYPEATTR));
            // Only coclasses with a real GUID are registered; interfaces, enums and similar
            // entries are skipped after releasing their attribute block.
            if (ta.typekind != System.Runtime.InteropServices.ComTypes.TYPEKIND.TKIND_COCLASS || ta.guid == Guid.Empty)
            {
                t.ReleaseTypeAttr(pTa);
                continue;
            }
            string clsid = "{" + ta.guid.ToString().ToUpper() + "}";
            t.GetDocumentation(-1, out string cname, out string cdocs, out int chelpId, out string chelpfile);
            // With a library named Lib, a coclass named Cls and major version 1, this gives
            // Lib.Cls, and the ProgID becomes Lib.Cls.1.
            string versionIndependentProgId = name + "." + cname;
            string progId = versionIndependentProgId + "." + majorVersion;
            string clsidKey = @"Software\Classes\CLSID\" + clsid;

            using (var k = Registry.CurrentUser.CreateSubKey(clsidKey))
                k.SetValue(null, versionIndependentProgId);
            // Points the CLSID at the control file itself as an in-process server using the
            // apartment threading model.
            using (var k = Registry.CurrentUser.CreateSubKey(clsidKey + "\\InprocServer32"))
            {
                k.SetValue(null, ocx);
                k.SetValue("ThreadingModel", "Apartment");
            }
            using (var k = Registry.CurrentUser.CreateSubKey(clsidKey))
                k.SetValue("ProgID", progId);
            using (var k = Registry.CurrentUser.CreateSubKey(clsidKey))
                k.SetValue("VersionIndependentProgID", versionIndependentProgId);
            using (var k = Registry.CurrentUser.CreateSubKey(clsidKey))
                k.SetValue("TypeLib", "{" + libId.ToString().ToUpper() + "}");

            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + progId))
            {
                k.SetValue(null, cname);
                k.SetValue("CLSID", clsid);
            }
            // The version-independent ProgID uses CurVer to forward to the versioned ProgID, and
            // both map back to the same CLSID.
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + versionIndependentProgId))
            {
                k.SetValue(null, cname);
                k.SetValue("CLSID", clsid);
                k.SetValue("CurVer", progId);
            }
            t.ReleaseTypeAttr(pTa);
        }

        Marshal.ReleaseComObject(lib);
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // All required files and the game are resolved relative to the launcher's own folder, not
        // the current directory.
        string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        string[] required = new string[] { "PS2.exe", "advdrv.dll", "Uran.dll", "COMDLG32.OCX", "COMCTL32.OCX", "CmDlgJP.dll", "CmCtlJP.dll" };
        foreach (var f in required)
        {
            if (!File.Exists(Path.Combine(dir, f)))
            {
                MessageBox.Show("ゲームフォルダに必要なファイルがありません:\r\n" + f + "\r\n\r\n本作は元のインストールデータ（NCLParm 等）と、付属の advdrv.dll / Uran.dll / OCX が必要です。", "P.S.2 Launcher", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                // Stops at the first missing file and returns 1 without registering anything.
                return 1;
            }
        }

        // A failed registration is reported as a warning, and the launch still goes ahead.
        try
        {
            RegisterOcx(Path.Combine(dir, "COMDLG32.OCX"));
            RegisterOcx(Path.Combine(dir, "COMCTL32.OCX"));
        }
        catch (Exception ex)
        {
            MessageBox.Show("OCX の登録に失敗しました:\r\n" + ex.Message, "P.S.2 Launcher", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        try
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = Path.Combine(dir, "PS2.exe");
            psi.WorkingDirectory = dir;
            psi.UseShellExecute = false;
            // The launcher does not wait for the game; once the process has started it returns 0
            // at once.
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            MessageBox.Show("PS2.exe の起動に失敗しました:\r\n" + ex.Message, "P.S.2 Launcher", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            return 1;
        }
        return 0;
    }
}
