// Stand-in for the product database (QPD) of the design program BelviLix for AutoCAD: records kept in plain XML database files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BelviLix.Plugins.MagiCOM;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.Pump;
using BelviLix.Plugins.Models.Ventilation;

namespace BelviLix.Plugins.QPD
{
    // A database file: <qpd><record class="" id="" [device="id of the product, for a variant"]><value name="">text</value>...</record>...</qpd>.
    public class QPDManager
    {
        private readonly string platform;
        private XDocument database;
        private XElement current;
        private XDocument temp;
        private string tempFile;

        public QPDManager(string platformName)
        {
            platform = platformName;
        }

        private XElement Current => current ?? throw new InvalidOperationException("No record is fetched.");

        // Class ids of the classes the code names by number; any other class gets a hash of its name.
        public static uint MagiQpdClassId(string className)
        {
            string name = (className ?? string.Empty).ToLowerInvariant();
            if (name == "dexhausttype")
            {
                return 5784897u;
            }
            if (name == "doutdoortype")
            {
                return 4476737u;
            }
            uint hash = 2166136261;
            foreach (char c in name)
            {
                hash = (hash ^ c) * 16777619;
            }
            return hash;
        }

        public static uint MagiQpdSrvClassId(string className)
        {
            return MagiQpdClassId(className);
        }

        // An empty path opens the product database of the open project.
        public void OpenDb(string path)
        {
            database = Load(string.IsNullOrEmpty(path) ? MagiComUtils.GetMagiComUtilsInstance().ProductDatabase : path);
            current = null;
        }

        public void OpenDb(MemoryStream db)
        {
            database = Load(db.ToArray());
            current = null;
        }

        public void OpenTempDb(ref AirDevice device)
        {
            OpenTemp(device);
        }

        // Records that the project's product database already holds for the pump are copied instead of being written anew.
        public void OpenTempDb(ref Pump product)
        {
            OpenTemp(product);
            bool copied = Copy(Load(MagiComUtils.GetMagiComUtilsInstance().ProductDatabase), product.Class, product.ID);
            product.TempDatabaseDataSource = copied ? TempDatabaseDataSource.COPIED : TempDatabaseDataSource.NOT_SET;
        }

        public void CreateAirDeviceRecords(AirDevice device)
        {
            Write(device, r => Set(r, ("qmodel", device.GeometryModelBase64Encoded), ("1549", device.GeometryModelID)),
                (r, v) => Set(r, ("1507", v.GeometryModelParams), ("usercode", v.UserCode)));
        }

        public void CreatePumpRecords(Pump pump)
        {
            Write(pump, r => { }, (r, v) => { });
            pump.TempDatabaseDataSource = TempDatabaseDataSource.CREATED;
        }

        // Copies the device's records from the open database, else from the database the device brings, else from the project's.
        public void CopyAirDeviceRecords(ref AirDevice device)
        {
            XDocument source = database ?? Load(device.QpdMemoryStream?.ToArray()) ?? Load(MagiComUtils.GetMagiComUtilsInstance().ProductDatabase);
            if (!Copy(source, device.Class, device.ID))
            {
                throw new InvalidOperationException("The product database has no record of " + device.Class + " " + device.ID + ".");
            }
        }

        public void CloseDB()
        {
            temp?.Save(tempFile);
            database = temp = null;
            current = null;
        }

        public void CloseDatabase()
        {
            CloseDB();
        }

        public void DeleteDB(string qpdFile)
        {
            if (File.Exists(qpdFile))
            {
                File.Delete(qpdFile);
            }
        }

        public string FindRecordIDWithProductCode(string productCode, string className, bool isVariant = false)
        {
            XElement record = Records(database).FirstOrDefault(r => IsClass(r, className) && (r.Attribute("device") != null) == isVariant && Value(r, "productcode") == productCode);
            return (string)record?.Attribute("id") ?? string.Empty;
        }

        public bool FetchEqualRec(uint classId, string recordId)
        {
            current = Find(classId, recordId);
            return current != null;
        }

        public string GetStringAttribute(int attributeId)
        {
            return Value(Current, attributeId.ToString(CultureInfo.InvariantCulture)) ?? string.Empty;
        }

        public MemoryStream GetQmodelStreamForRecord(uint classId, string recordId)
        {
            string model = Value(Find(classId, recordId), "qmodel");
            return model == null ? null : new MemoryStream(Convert.FromBase64String(model));
        }

        // Value "dimdata" = "shape;height;width"; a width of 0 marks a round connection of diameter height.
        public bool GetConnectionInfoFromAirDeviceDimData(out int shapeId, out double height, out double width)
        {
            double[] dim = Numbers(Value(Current, "dimdata")) ?? new double[3];
            shapeId = (int)dim[0];
            height = dim[1];
            width = dim[2];
            return Value(Current, "dimdata") != null;
        }

        // Value "dpcurve" = "flow;pressure drop" of the reference point.
        public DpCurve GetDpCurveAttribute()
        {
            double[] curve = Numbers(Value(Current, "dpcurve"));
            return curve == null ? new DpCurve() : new DpCurve { FlowRef = curve[0], DpRef = curve[1] };
        }

        // Value "attenuation" = the values separated by ';'.
        public List<double> GetAttenuationAttribute()
        {
            return Numbers(Value(Current, "attenuation"))?.ToList();
        }

        public string ConvertToBase64(MemoryStream stream)
        {
            return Convert.ToBase64String(stream.ToArray());
        }

        internal static XDocument Load(string path)
        {
            return path != null && File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("qpd"));
        }

        internal static XDocument Load(byte[] data)
        {
            return data == null ? null : data.Length == 0 ? new XDocument(new XElement("qpd")) : XDocument.Load(new MemoryStream(data));
        }

        internal static XElement FindRecord(XDocument db, string className, string id, bool variantToo = false)
        {
            return Records(db).FirstOrDefault(r => IsClass(r, className) && (variantToo || r.Attribute("device") == null) && (string)r.Attribute("id") == id);
        }

        internal static List<XElement> Variants(XDocument db, string className, string id)
        {
            return Records(db).Where(r => IsClass(r, className) && (string)r.Attribute("device") == id).ToList();
        }

        internal static string Value(XElement record, string name)
        {
            return record?.Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name)?.Value;
        }

        private static IEnumerable<XElement> Records(XDocument db)
        {
            return (db ?? throw new InvalidOperationException("No database is open.")).Root.Elements("record");
        }

        private static bool IsClass(XElement record, string className)
        {
            return string.Equals((string)record.Attribute("class"), className, StringComparison.OrdinalIgnoreCase);
        }

        private static double[] Numbers(string text)
        {
            return text?.Split(';').Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
        }

        private static void Set(XElement record, params (string name, string value)[] values)
        {
            record.Add(values.Where(v => v.value != null).Select(v => new XElement("value", new XAttribute("name", v.name), v.value)));
        }

        private XElement Find(uint classId, string recordId)
        {
            return Records(database).FirstOrDefault(r => MagiQpdClassId((string)r.Attribute("class")) == classId && (string)r.Attribute("id") == recordId);
        }

        private void OpenTemp<TVariant>(Product<TVariant> product) where TVariant : ProductVariant
        {
            string folder = Path.Combine(Path.GetTempPath(), "BelviLix" + platform);
            Directory.CreateDirectory(folder);
            tempFile = product.QpdTempFileName = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".qpd");
            temp = new XDocument(new XElement("qpd"));
            temp.Save(tempFile);
        }

        private XElement TempRoot => (temp ?? throw new InvalidOperationException("No temporary database is open.")).Root;

        // The product's record, then one record a variant; each write is saved at once.
        private void Write<TVariant>(Product<TVariant> product, Action<XElement> device, Action<XElement, TVariant> variant) where TVariant : ProductVariant
        {
            var record = new XElement("record", new XAttribute("class", product.Class), new XAttribute("id", product.ID));
            Set(record, ("productcode", Code(product.ProductCodes)), ("manufacturer", product.Manufacturer));
            device(record);
            TempRoot.Add(record);
            foreach (TVariant v in product.Variants)
            {
                var variantRecord = new XElement("record", new XAttribute("class", product.Class), new XAttribute("id", v.ID), new XAttribute("device", product.ID));
                Set(variantRecord, ("productcode", Code(v.ProductCodes)), ("selected", v.Selected));
                variant(variantRecord, v);
                TempRoot.Add(variantRecord);
            }
            temp.Save(tempFile);
        }

        private bool Copy(XDocument source, string className, string id)
        {
            XElement record = FindRecord(source, className, id);
            if (record == null)
            {
                return false;
            }
            TempRoot.Add(new XElement(record), Variants(source, className, id).Select(v => new XElement(v)));
            temp.Save(tempFile);
            return true;
        }

        private static string Code(List<ProductCode> codes)
        {
            return codes == null || codes.Count == 0 ? null : ProductCode.GetCodeAll(codes);
        }
    }
}
