/*
 * Keeps one user's favourite items as an XML file named after the user id, inside a FavouriteItems
 * folder under the site root. LoadFromFile builds that path, reads the file if it exists and
 * stamps the path on the result. Save later writes the whole list back to the stored path, so
 * instances must come from LoadFromFile.
 */
using Fenrivo.WebForms.Common.DTO;
using Fenrivo.WebForms.QI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Hosting;
using System.Xml;
using System.Xml.Serialization;

namespace Fenrivo.WebForms
{
    public class FavouriteItems
    {
        private string _fileName;

        [XmlElement]
        public List<FavouriteItem> Items;

        private FavouriteItems()
        {
        }

        private static string GetFileName(string userId)
        {
            var dir = Controller.RootDir + "FavouriteItems/";
            var dirInfo = new DirectoryInfo(HostingEnvironment.MapPath(dir));
            if (!dirInfo.Exists) dirInfo.Create();
            return dirInfo.FullName + userId + ".config";
        }

        public static FavouriteItems LoadFromFile(string userId)
        {
            FavouriteItems favouriteItems = null;
            var fileName = GetFileName(userId);
            // A missing file, or one that fails to open or deserialize, leaves favouriteItems null and falls
            // through to an empty list instead of raising an error.
            if (File.Exists(fileName))
            {
                try
                {
                    var serializer = new XmlSerializer(typeof(FavouriteItems));
                    using (var fs = File.OpenRead(fileName))
                    {
                        fs.Seek(0, SeekOrigin.Begin);
                        var sr = new StreamReader(fs, Encoding.UTF8);
                        favouriteItems = serializer.Deserialize(sr) as FavouriteItems;
                    }
                }
                catch (Exception)
                {
                }
            }

            if (favouriteItems == null)
            {
                favouriteItems = new FavouriteItems
                {
                    Items = new List<FavouriteItem>()
                };
            }

            // Set after deserializing because the private field is never part of the XML, and Save
            // has no other way to know where to write.
            favouriteItems._fileName = fileName;
            return favouriteItems;
        }

        public void Save()
        {
            try
            {
                var serializer = new XmlSerializer(typeof(FavouriteItems));
                using (var fs = File.Create(_fileName))
                {
                    var sw = new StreamWriter(fs, Encoding.UTF8);
                    XmlWriter writer = XmlWriter.Create(sw, new XmlWriterSettings
                    {
                        Encoding = Encoding.UTF8,
                        Indent = true
                    });
                    serializer.Serialize(writer, this);
                    fs.Flush();
                }
            }
            catch (Exception ex)
            {
                Controller.WriteToLog(ex);
                // The exception is logged and then rethrown, so unlike loading, save failures
                // reach the caller.
                throw;
            }
        }
    }
}
