/*
 * Produces a string key per model: a fixed value when no document is given, and for a document the
 * lowercase hex SHA-256 of its UTF-8 path name, or fixed labels for unsaved documents, viewer
 * mode, and any failure.
 */
using Autodesk.Revit.DB;
using System;
using System.Security.Cryptography;
using System.Text;

namespace FenmeRia
{
	public static class ProjectPath
	{
        /// <summary>
        /// The desktop program's form, with no document: every model shares this constant.
        /// </summary>
        public static string getProjectPathHash()
        {
            return "desktop";
        }

        public static string getProjectPathHash(Document doc)
        {
            try { 
                string path = doc.PathName;
				string[] commands = Environment.GetCommandLineArgs();
				// An unsaved document has an empty path, so it cannot be hashed into a per-file
				// key.
				if (path == "")
				{
					// Only an exact "/viewer" command-line argument selects the viewer label.
					if (Array.Exists(commands, element => element == "/viewer"))
					{
						return "view only mode";
					}

					return "project has no path";
				}
				using (SHA256 sha256 = SHA256.Create())
				{
					byte[] hashValue = sha256.ComputeHash(Encoding.UTF8.GetBytes(doc.PathName));


					StringBuilder sb = new StringBuilder();
					for (int i = 0; i < hashValue.Length; i++)
					{
						// Each byte becomes two lowercase hex digits, giving a 64-character
						// string.
						sb.Append(hashValue[i].ToString("x2"));
					}
					path = sb.ToString();
				}

				return path;
			}
            catch
            {
                // Any exception, including one from reading the path, yields this fixed label.
                return "unknown";
            }
        }
	}
}
