/*
 * Makes sure the .qwapp extension is registered for the current user to a launcher under the
 * install root, adding only values that are missing. Ensure validates the arguments, opens the
 * current-user and merged classes hives and calls EnsureRegistration. EnsureRegistration checks
 * ownership before every SetMissing write. The outcome is a small JSON string, and the shell is
 * notified whenever at least one value was written.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.RegularExpressions;

namespace OpenWithHelper
{
    static class QwappRegistration
    {
        [DllImport("shell32.dll")] static extern void SHChangeNotify(uint eventId,uint flags,nint item1,nint item2);
        /// <summary>
        /// Compares full paths ignoring case and trailing backslashes, so C:\App\ equals c:\app.
        /// Empty or null input never matches.
        /// </summary>
        static bool SamePath(string a,string b)
        {
            if(String.IsNullOrEmpty(a)||String.IsNullOrEmpty(b))return false;
            var fullA=Path.GetFullPath(a).TrimEnd('\\');
            var fullB=Path.GetFullPath(b).TrimEnd('\\');
            return String.Equals(fullA,fullB,StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Checks without creating the key first, so a value that already exists adds no key. It
        /// checks again after CreateSubKey, then writes and reads back.
        /// </summary>
        static void SetMissing(RegistryKey root,string key,string name,string value,ref int writes)
        {
            if(Read(root,key,name)!=null)return;
            using(var k=root.CreateSubKey(key))
            {
                if(k.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames)!=null)return;
                k.SetValue(name,value,RegistryValueKind.String); writes++;
                // writes is already incremented here, so a failed readback still leads to the
                // shell notification in Ensure.
                if(!String.Equals(k.GetValue(name) as string,value,StringComparison.Ordinal))throw new IOException("Registry readback failed");
            }
        }
        static bool Present(RegistryKey root,string key)
        { using(var k=root.OpenSubKey(key,false)) return k!=null; }
        static object Read(RegistryKey root,string key,string name)
        { using(var k=root.OpenSubKey(key,false)) return k==null?null:k.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames); }
        static string Result(string status,string reason,int writes,string errorCode)
        { return "{\"schemaVersion\":1,\"status\":\""+status+"\",\"reason\":\""+reason+"\",\"writes\":"+writes+",\"errorCode\":"+(errorCode==null?"null":"\""+errorCode+"\"")+"}"; }
        static string EnsureRegistration(RegistryKey user,RegistryKey merged,string product,string progId,string installRoot,ref int writes)
        {
            var launcher=Path.Combine(installRoot,"Launcher.exe");
            var app="Software\\"+product;
            // Skips unless the product is recorded as a per-user install at this same root.
            if(!String.Equals(Read(user,app,"InstallType") as string,"user",StringComparison.Ordinal))return Result("skipped","not-user-install",writes,null);
            if(!SamePath(Read(user,app,"InstallLocation") as string,installRoot))return Result("skipped","install-mismatch",writes,null);
            var owner="Software\\Classes\\"+progId;
            // An existing user progId key must belong to this root. Without one, a progId already
            // visible in the merged classes is left untouched.
            if(Present(user,owner))
            { if(!SamePath(Read(user,owner,"InstallLocation") as string,installRoot))return Result("skipped","registration-owner-mismatch",writes,null); }
            else if(Present(merged,progId))return Result("skipped","existing-machine-registration",writes,null);
            SetMissing(user,owner,"InstallLocation",installRoot,ref writes);
            SetMissing(user,owner,"","QWAPP Application Package",ref writes);
            SetMissing(user,owner+"\\DefaultIcon","","\""+launcher+"\",0",ref writes);
            SetMissing(user,owner+"\\shell\\open\\command","","\""+launcher+"\" --install-qwapp \"%1\"",ref writes);
            SetMissing(user,"Software\\Classes\\.qwapp\\OpenWithProgids",progId,"",ref writes);
            // The extension's default is set only when the user has no explicit choice and no
            // default exists in the merged classes.
            bool missingUserChoice=!Present(user,"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts\\.qwapp\\UserChoice");
            bool missingMergedExtension=Read(merged,".qwapp","")==null;
            if(missingUserChoice&&missingMergedExtension)SetMissing(user,"Software\\Classes\\.qwapp","",progId,ref writes);
            // Status is unchanged when nothing was written, e.g. on a second run, and registered
            // otherwise.
            return Result(writes==0?"unchanged":"registered","missing-values-only",writes,null);
        }
        public static string Ensure(string product,string progId,string installRoot)
        {
            int writes=0;
            try
            {
                // The root must start with a drive letter and contain no quote, since it is
                // embedded inside quoted command strings.
                if(!Regex.IsMatch(product,@"\A[a-zA-Z0-9_.-]{1,128}\z")
                 || !Regex.IsMatch(progId,@"\A[a-zA-Z0-9_.-]{1,256}\.Qwapp\z")
                 || !Regex.IsMatch(installRoot,@"\A[a-zA-Z]:[\\/]")
                 || installRoot.IndexOf('"')>=0 || installRoot.IndexOf('\0')>=0)
                    return Result("skipped","invalid-input",writes,null);
                installRoot=Path.GetFullPath(installRoot);
                if(!File.Exists(Path.Combine(installRoot,"Launcher.exe")))return Result("skipped","launcher-missing",writes,null);
                // Opens the hives in the view that matches the OS bitness.
                var view=Environment.Is64BitOperatingSystem?RegistryView.Registry64:RegistryView.Registry32;
                using(var user=RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,view))
                using(var merged=RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot,view))
                    return EnsureRegistration(user,merged,product,progId,installRoot,ref writes);
            }
            catch(Exception e)
            {
                // Access errors map to access-denied and other exceptions to registry-error, with
                // the HResult as 0x followed by eight hex digits.
                return Result("failed",(e is UnauthorizedAccessException||e is SecurityException)?"access-denied":"registry-error",writes,"0x"+e.HResult.ToString("X8"));
            }
            finally
            {
                if(writes>0){try{SHChangeNotify(0x08000000u,0,0,0);}catch{}}
            }
        }
    }
}
