/*
 * Prints, as JSON, the applications the Windows shell offers for a file extension. With the
 * registration flag and three arguments, it hands off to QwappRegistration instead. Main walks the
 * shell's handler enumerator, removes duplicate full paths, picks a default, sorts the list and
 * serialises it. Each icon comes from GetIconBase64, which tries ExtractIconFromFile and then the
 * associated icon, and both paths end in IconToBase64. Failures in one entry or in the whole
 * enumeration are caught, so JSON is still printed, possibly with an empty apps list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace OpenWithHelper
{
    /// <summary>
    /// Holds one handler: identifier and path both hold the same full executable path, and icon
    /// holds base64 PNG data or null.
    /// </summary>
    internal class AppInfo
    {
        public string identifier;
        public string name;
        public string path;
        public string icon;
    }

    class Program
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHAssocEnumHandlers(
            string pszExtra,
            ASSOC_FILTER afFilter,
            out IEnumAssocHandlers ppEnumHandler
        );

        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern int AssocQueryStringW(
            uint flags,
            uint str,
            string association,
            string extra,
            StringBuilder output,
            ref uint length
        );

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int ExtractIconEx(
            string lpszFile,
            int nIconIndex,
            IntPtr[] phiconLarge,
            IntPtr[] phiconSmall,
            int nIcons
        );

        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Returns the full executable path the shell reports for the extension, or null. The first
        /// call passes no buffer and must return 1 with a length from 1 to 32768. The second call
        /// fills a buffer of that length and must return 0. A result that is not a rooted path is
        /// rejected.
        /// </summary>
        static string QueryDefaultExecutable(string extension)
        {
            uint length = 0;
            if (AssocQueryStringW(0, 2, extension, null, null, ref length) != 1
                || length == 0 || length > 32768) return null;
            var output = new StringBuilder((int)length);
            if (AssocQueryStringW(0, 2, extension, null, output, ref length) != 0
                || !Path.IsPathRooted(output.ToString())) return null;
            return Path.GetFullPath(output.ToString());
        }

        [STAThread]
        static void Main(string[] args)
        {
            // Registration mode needs exactly four arguments with the flag first; any other count
            // falls through and treats args[0] as an extension.
            if(args.Length==4 && args[0]=="--ensure-qwapp-registration")
            {
                Console.OutputEncoding=new UTF8Encoding(false);
                // The registration result is written as UTF-8 without a byte order mark, and no
                // handlers are enumerated.
                Console.Write(QwappRegistration.Ensure(args[1],args[2],args[3]));
                return;
            }
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: open-with-helper.exe <file-extension>");
                Console.Error.WriteLine("Example: open-with-helper.exe .docx");
                // Environment.Exit ends the process, so the args[0] read below only runs when
                // there is at least one argument.
                Environment.Exit(1);
            }

            string fileType = args[0];
            // Both docx and .docx become .docx.
            if (!fileType.StartsWith("."))
                fileType = "." + fileType;

            List<AppInfo> handlers = new List<AppInfo>();
            string defaultAppIdentifier = null;
            // Verified mode needs exactly two arguments; it skips the IsRecommended guess below
            // and takes the default only from QueryDefaultExecutable.
            bool verifiedDefault = args.Length == 2 && args[1] == "--verified-default";
            // Case-insensitive, so C:\Tools\A.exe and c:\tools\a.exe count as one handler, and
            // only the first one enumerated is kept.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                IEnumAssocHandlers enumHandlers;
                int hr = SHAssocEnumHandlers(fileType, ASSOC_FILTER.ASSOC_FILTER_NONE, out enumHandlers);
                if (hr != 0)
                {
                    Console.Error.WriteLine($"SHAssocEnumHandlers failed with HRESULT: 0x{hr:X8} for extension: {fileType}");
                }

                if (hr == 0 && enumHandlers != null)
                {
                    IAssocHandler handler;
                    int fetched;
                    // Fetches one handler per call; a nonzero result or a fetch count other than
                    // one ends the loop.
                    while (enumHandlers.Next(1, out handler, out fetched) == 0 && fetched == 1)
                    {
                        try
                        {
                            string exePath = null;
                            string displayName = null;
                            handler.GetName(out exePath);
                            handler.GetUIName(out displayName);

                            if (string.IsNullOrEmpty(exePath))
                                continue;
                            // The full path is both the duplicate key and the identifier, so
                            // verified mode later matches the default against full paths.
                            string fullPath = Path.GetFullPath(exePath);
                            if (!seen.Add(fullPath)) continue;

                            if (string.IsNullOrEmpty(displayName))
                                displayName = Path.GetFileNameWithoutExtension(exePath);

                            // Outside verified mode, the first handler whose IsRecommended returns
                            // 0 becomes the default, and later recommended handlers do not replace
                            // it.
                            if (!verifiedDefault && defaultAppIdentifier == null && handler.IsRecommended() == 0)
                                defaultAppIdentifier = fullPath;

                            handlers.Add(new AppInfo
                            {
                                identifier = fullPath,
                                name = displayName,
                                path = fullPath,
                                icon = GetIconBase64(handler, exePath)
                            });
                        }
                        catch
                        {
                            // skip entries that fail
                        }
                        finally
                        {
                            // Runs in finally, so handlers skipped by continue or that threw are
                            // released too.
                            if (handler != null)
                                Marshal.ReleaseComObject(handler);
                        }
                    }
                    Marshal.ReleaseComObject(enumHandlers);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Error enumerating handlers: {ex.Message}");
            }

            // A default is set only when the shell's executable equals some listed handler's path;
            // otherwise it stays null even when handlers exist.
            if (verifiedDefault)
            {
                string executable = QueryDefaultExecutable(fileType);
                var match = handlers.Find(item => String.Equals(
                    item.path, executable, StringComparison.OrdinalIgnoreCase));
                defaultAppIdentifier = match == null ? null : match.identifier;
            }
            // Puts the default first, then orders by name ignoring case: default Zed, then alpha,
            // then Beta. A null default matches nothing, because every identifier comes from
            // GetFullPath.
            handlers.Sort((a, b) =>
            {
                if (a.identifier == defaultAppIdentifier) return -1;
                if (b.identifier == defaultAppIdentifier) return 1;
                return String.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase);
            });

            Console.OutputEncoding = Encoding.UTF8;
            Console.Write(ToJson(defaultAppIdentifier, handlers, verifiedDefault));
        }

        /// <summary>
        /// Tries three sources in order: the handler's icon location with environment variables
        /// expanded, the executable's first icon, then its associated icon. A miss or an exception
        /// gives null, which ToJson writes as icon null.
        /// </summary>
        static string GetIconBase64(IAssocHandler handler, string exePath)
        {
            try
            {
                string iconLocation;
                int iconIndex;
                if (handler.GetIconLocation(out iconLocation, out iconIndex) == 0 && !string.IsNullOrEmpty(iconLocation))
                {
                    iconLocation = Environment.ExpandEnvironmentVariables(iconLocation);
                    var result = ExtractIconFromFile(iconLocation, iconIndex);
                    if (result != null)
                        return result;
                }

                if (File.Exists(exePath))
                {
                    var result = ExtractIconFromFile(exePath, 0);
                    if (result != null)
                        return result;

                    using (var icon = Icon.ExtractAssociatedIcon(exePath))
                    {
                        if (icon != null)
                            return IconToBase64(icon);
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Extracts one large and one small icon at the index, and only the large one is converted.
        /// The result is computed before finally runs. Both handles are destroyed there, because
        /// disposing an icon from Icon.FromHandle does not free its handle.
        /// </summary>
        static string ExtractIconFromFile(string filePath, int index)
        {
            if (!File.Exists(filePath))
                return null;

            IntPtr[] largeIcons = new IntPtr[1];
            IntPtr[] smallIcons = new IntPtr[1];

            try
            {
                int count = ExtractIconEx(filePath, index, largeIcons, smallIcons, 1);
                if (count > 0 && largeIcons[0] != IntPtr.Zero)
                {
                    using (var icon = Icon.FromHandle(largeIcons[0]))
                    {
                        return IconToBase64(icon);
                    }
                }
            }
            finally
            {
                if (largeIcons[0] != IntPtr.Zero)
                    DestroyIcon(largeIcons[0]);
                if (smallIcons[0] != IntPtr.Zero)
                    DestroyIcon(smallIcons[0]);
            }

            return null;
        }

        /// <summary>
        /// Draws the icon scaled into a 32 by 32 bitmap and returns it as base64 PNG, so every icon
        /// in the output has the same size.
        /// </summary>
        static string IconToBase64(Icon icon)
        {
            using (var bmp = new Bitmap(32, 32))
            using (var g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.DrawIcon(icon, new Rectangle(0, 0, 32, 32));

                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Writes defaultAppIdentifier as a string or null, adds verifiedDefault true only in
        /// verified mode, then writes the apps in list order. Icons go in unescaped, since base64
        /// contains no quotes or backslashes.
        /// </summary>
        static string ToJson(string defaultId, List<AppInfo> apps, bool verifiedDefault)
        {
            var sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"defaultAppIdentifier\":");
            if (defaultId != null)
                sb.AppendFormat("\"{0}\"", EscapeJson(defaultId));
            else
                sb.Append("null");
            if (verifiedDefault) sb.Append(",\"verifiedDefault\":true");
            sb.Append(",\"apps\":[");

            for (int i = 0; i < apps.Count; i++)
            {
                if (i > 0) sb.Append(",");
                var app = apps[i];
                sb.Append("{");
                sb.AppendFormat("\"identifier\":\"{0}\"", EscapeJson(app.identifier));
                sb.AppendFormat(",\"name\":\"{0}\"", EscapeJson(app.name));
                sb.AppendFormat(",\"path\":\"{0}\"", EscapeJson(app.path));
                sb.Append(",\"icon\":");
                if (app.icon != null)
                    sb.AppendFormat("\"{0}\"", app.icon);
                else
                    sb.Append("null");
                sb.Append("}");
            }

            sb.Append("]");
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Backslashes are doubled first so the escapes added after them are not doubled again:
        /// C:\a"b becomes C:\\a\"b. Null becomes an empty string.
        /// </summary>
        static string EscapeJson(string s)
        {
            if (s == null) return "";
            return s.Replace("\\", "\\\\")
                    .Replace("\"", "\\\"")
                    .Replace("\n", "\\n")
                    .Replace("\r", "\\r")
                    .Replace("\t", "\\t");
        }
    }
}
