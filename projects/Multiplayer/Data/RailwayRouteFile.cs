using System;
using System.IO;

namespace Multiplayer.Data
{
    /// <summary>
    /// Validates the route file a server names and resolves it inside a railway folder — the
    /// client's (<see cref="ResolveClientRouteFile"/>) and the host's (<see cref="ForHost"/>).
    /// </summary>
    public static class RailwayRouteFile
    {
        /// <summary>
        /// Whether a server can have put this route listing in its Hello.
        /// </summary>
        /// <remarks>
        /// A route file name is a relative name of a .csv or .rw file — never a rooted path,
        /// a drive, or a path with empty or dot-only components.
        /// </remarks>
        public static bool IsListingName(string routeFile)
        {
            // Names over 255 characters are refused before any path call is made.
            if (string.IsNullOrWhiteSpace(routeFile) || routeFile.Length > 255)
            {
                return false;
            }

            foreach (char c in routeFile)
            {
                if (char.IsControl(c))
                {
                    return false;
                }
            }

            // Drive letters, UNC shares and rooted paths would escape the folder the name is
            // meant to stay inside.
            if (routeFile.IndexOfAny(Path.GetInvalidPathChars()) >= 0
                || routeFile.IndexOf(':') >= 0
                || Path.IsPathRooted(routeFile))
            {
                return false;
            }

            string extension = Path.GetExtension(routeFile);
            if (!string.Equals(extension, ".csv", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(extension, ".rw", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Either separator spelling is accepted.
            foreach (string component in routeFile.Split(new char[] { '/', '\\' }))
            {
                // An empty component (from "//" or a leading or trailing separator) or one made
                // only of dots (".", "..", "...") is refused, so no component can climb out of the
                // folder.
                if (component.Length == 0 ||
                    component.Trim('.').Length == 0 ||
                    component.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A <c>routeFile</c> as the server names it in its Hello resolved to an absolute path
        /// inside the railway folder — or <c>null</c> when it does not exist, is not a route
        /// file, or escapes that folder.
        /// </summary>
        /// <remarks>
        /// It is tried relative to the railway folder and relative to its Route folder.
        /// </remarks>
        public static string ResolveClientRouteFile(string railwayDirectory, string routeFile)
        {
            if (string.IsNullOrWhiteSpace(routeFile))
            {
                return null;
            }
            // Colon as well as rooting: on Unix Path.IsPathRooted does not see "C:" as a drive,
            // but the colon test still refuses it.
            if (Path.IsPathRooted(routeFile) || routeFile.IndexOf(':') >= 0)
            {
                return null;
            }
            string extension = Path.GetExtension(routeFile);
            if (!string.Equals(extension, ".csv", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(extension, ".rw", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            string root = Root(railwayDirectory);
            if (root == null)
            {
                return null;
            }

            string[] candidates =
            {
                routeFile,
                Path.Combine("Route", routeFile)
            };
            // The railway folder itself is tried first, then its Route folder; the first existing
            // file wins.
            foreach (string candidate in candidates)
            {
                // A malformed candidate throws from the path calls. It is treated as absent and
                // the next candidate is tried.
                try
                {
                    // GetFullPath collapses any ".." before the inside test, so a name that climbs
                    // out is skipped rather than opened.
                    string full = Path.GetFullPath(Path.Combine(root, candidate));
                    if (!IsInside(root, full))
                    {
                        continue;
                    }
                    if (File.Exists(full))
                    {
                        return full;
                    }
                }
                catch (ArgumentException)
                {
                }
                catch (NotSupportedException)
                {
                }
                catch (PathTooLongException)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// The route file's path relative to the railway folder, as the host names it — or
        /// <c>null</c> when the route cannot be found or lies outside the folder.
        /// </summary>
        public static string ForHost(string railwayDirectory, string routeFile)
        {
            string resolved = ResolveClientRouteFile(railwayDirectory, routeFile);
            string root = Root(railwayDirectory);
            // Containment is tested again so the Substring below only ever cuts a path that starts
            // with root.
            if (resolved == null || root == null || !IsInside(root, resolved))
            {
                return null;
            }
            // Root ends in one separator, so this is the plain relative path: root "/rail/" and
            // "/rail/Route/a.csv" give "Route/a.csv".
            return resolved.Substring(root.Length);
        }

        /// <summary>
        /// Resolves a CSV path relative to the railway folder, trying it relative to the folder
        /// and then relative to its Route folder.
        /// </summary>
        /// <remarks>
        /// Returns <c>null</c> when the file cannot be found there, or when the resolved path
        /// escapes the railway folder.
        /// </remarks>
        public static string ResolveInRailway(string railwayDirectory, string routeCsv)
        {
            if (string.IsNullOrWhiteSpace(routeCsv))
            {
                return null;
            }
            string root = Root(railwayDirectory);
            if (root == null)
            {
                return null;
            }

            string[] candidates =
            {
                routeCsv,
                Path.Combine("Route", routeCsv)
            };

            foreach (string relative in candidates)
            {
                try
                {
                    // The combined path is normalised before the inside test, so the test sees
                    // where the path really lands.
                    string resolved = Path.GetFullPath(
                        OpenBveApi.Path.CombineFile(railwayDirectory, relative));
                    if (!IsInside(root, resolved))
                    {
                        continue;
                    }
                    if (File.Exists(resolved))
                    {
                        return resolved;
                    }
                }
                catch (ArgumentException)
                {
                }
                catch (NotSupportedException)
                {
                }
                catch (PathTooLongException)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// A directory path normalised to end in one separator, so that a prefix test does not
        /// pass a sibling folder that shares the prefix.
        /// </summary>
        private static string Root(string railwayDirectory)
        {
            if (string.IsNullOrWhiteSpace(railwayDirectory))
            {
                return null;
            }
            try
            {
                // Trailing separators are trimmed and one is added back, so "/rail" and "/rail//"
                // both become "/rail/". As a result "/railway/x" does not pass as inside "/rail".
                return Path.GetFullPath(railwayDirectory).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool IsInside(string root, string fullPath)
        {
            // Strictly longer, so the root folder itself is never inside it.
            return fullPath.Length > root.Length &&
                   fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
