using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace BelviLix.Plugins.AutoCAD.Utils
{
    /// <summary>
    /// An object's data lives in its extension dictionary: a dictionary per application holding an
    /// Xrecord per variable, whose text is the data.
    /// </summary>
    public static class XDataUtils
    {
        public static void SetXrecord(string handle, string applicationName, string variableName, string data)
        {
            ACADUtils.Transact(t =>
            {
                DBObject o = t.GetObject(ACADUtils.Id(handle), OpenMode.ForWrite);
                o.CreateExtensionDictionary();
                DBDictionary application = Entry<DBDictionary>(t,
                    (DBDictionary)t.GetObject(o.ExtensionDictionary, OpenMode.ForWrite), applicationName);
                Entry<Xrecord>(t, application, variableName).Data =
                    new ResultBuffer(new TypedValue((int)DxfCode.Text, data));
                return true;
            });
        }

        /// <summary>
        /// Null when the object, the application or the variable has no record.
        /// </summary>
        public static string GetXrecord(string handle, string applicationName, string variableName)
        {
            try
            {
                return ACADUtils.Transact(t =>
                {
                    DBObject o = t.GetObject(ACADUtils.Id(handle), OpenMode.ForRead);
                    var applications = (DBDictionary)t.GetObject(o.ExtensionDictionary, OpenMode.ForRead);
                    var application = (DBDictionary)t.GetObject(applications.GetAt(applicationName), OpenMode.ForRead);
                    var record = (Xrecord)t.GetObject(application.GetAt(variableName), OpenMode.ForRead);
                    return string.Concat(record.Data.AsArray().Select(v => v.Value));
                });
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The dictionary's entry of that name opened for write, made when it is missing.
        /// </summary>
        private static T Entry<T>(Transaction t, DBDictionary dictionary, string name) where T : DBObject, new()
        {
            if (dictionary.Contains(name))
            {
                return (T)t.GetObject(dictionary.GetAt(name), OpenMode.ForWrite);
            }
            var entry = new T();
            dictionary.SetAt(name, entry);
            t.AddNewlyCreatedDBObject(entry, true);
            return entry;
        }
    }
}
