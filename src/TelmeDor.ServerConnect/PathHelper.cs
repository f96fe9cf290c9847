/*
 * Converts between app-relative paths that start with "/" and physical file paths, and builds site
 * URLs that carry the application's virtual folder.
 */
using System;
using System.Web;

namespace TelmeDor.ServerConnect
{
    public static class PathHelper
    {
        public static string ToFullPath(string path)
        {
            // A leading "/" means app-relative: "/up/a%20b.png" maps to the physical file with the
            // escape decoded to a space (a "+" stays a plus); any other path is returned unchanged
            // as a physical path.
            if (IsAppRelative(path))
            {
                return App.Server.MapPath("~" + Uri.UnescapeDataString(path));
            }
            else
            {
                return path;
            }
        }

        /// <summary>
        /// Physical paths start with "/" on Unix too: those inside the application's folder are
        /// physical, not app-relative.
        /// </summary>
        private static bool IsAppRelative(string path)
        {
            string root = App.Server.MapPath("~/").TrimEnd('/', '\\');
            return path.StartsWith("/") && path != root && !path.StartsWith(root + "/");
        }

        public static string ToAppPath(string path)
        {
            if (!IsAppRelative(path))
            {
                Uri appUri = new Uri(App.Server.MapPath("~/"));
                Uri fileUri = new Uri(path);

                // The app root itself yields "/"; any other path becomes "/" plus its path
                // relative to the root.
                if (!appUri.Equals(fileUri))
                {
                    return "/" + appUri.MakeRelativeUri(fileUri).ToString();
                }
                else
                {
                    return "/";
                }
            }
            else
            {
                return path;
            }
        }

        public static string ToSiteUrl(string path)
        {
            var appPath = App.Request.ApplicationPath;

            // An app at the site root adds no prefix, which avoids a double slash.
            if (appPath.Equals("/")) appPath = "";

            return appPath + ToAppPath(path);
        }
    }
}
