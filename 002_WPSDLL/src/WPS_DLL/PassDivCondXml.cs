/*
 * Converts pass division settings between the in-memory PassDivCond form and an XML-serialisable
 * mirror, and loads or saves arrays of that mirror as UTF-8 XML without a BOM, either from a plain
 * file or from a password-protected zip entry. Integer arrays are flattened into comma-separated
 * strings with a trailing comma, and effect records into four-field strings through
 * EffectImplementData; toPassDivCond splits them back. printerName is never written to XML; both
 * loaders fill it from the file name after deserialising.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Text;

namespace WPS_DLL
{

    /// <summary>
    /// One effect record. ToString and fromString use a four-field comma form, e.g. ID "E1", file
    /// "a.bin", offsets 3 and -2 become "E1,a.bin,3,-2".
    /// </summary>
    public struct EffectImplementData
    {
        public string ID;
        public string effectFileName;
        public int offsetCr;
        public int offsetPF;
        public override string ToString()
        {
            return ID + "," + effectFileName + "," + offsetCr.ToString() + "," + offsetPF.ToString();
        }
        /// <summary>
        /// Returns an all-default record (null strings, zero offsets) unless the string splits into
        /// exactly four fields, so a comma inside ID or effectFileName makes the record come back
        /// empty; non-numeric offsets throw FormatException from int.Parse.
        /// </summary>
        public static EffectImplementData fromString(string str)
        {
            EffectImplementData ret = new EffectImplementData();
            var arr = str.Split(new[] { ',' });
            if (arr.Length == 4)
            {
                ret.ID = arr[0];
                ret.effectFileName = arr[1];
                ret.offsetCr = int.Parse(arr[2]);
                ret.offsetPF = int.Parse(arr[3]);
            }

            return ret;
        }
    }

    /// <summary>
    /// パス分割条件情報（XmlSerializer を使うのでシリアライズ可能なデータ型だけで作成する）
    /// </summary>
    [Serializable]
    public class PassDivCondXml
    {
        public string pq = "";
        public int passCR;
        public int passPF;
        public int totalPass;
        public int overLap;
        public int totalNozzle;
        public int availNozzle;
        public int enableNozzle;
        public int noUseNozzles;
        public int useNozzles;
        public int ngNozzleTop;
        public int ngNozzleBottom;
        public int baseFeed;
        public int totalFeed;
        /// <summary>
        /// Not serialised; LoadFromFile and LoadFromZipFile set it from the file name, and
        /// SaveToFile drops it.
        /// </summary>
        [XmlIgnore()]
        public string printerName = "";
        /// <summary>
        /// Integer tables stored as comma-joined text with a trailing comma, e.g. {4,8,12} is held
        /// as "4,8,12,".
        /// </summary>
        public string feedTable = "";
        public string crOffsetTable = "";
        public string pfOffsetTable = "";
        /// <summary>
        /// One comma-joined string per inner array of PassDivCond.effectIndexTable2, in the same
        /// order.
        /// </summary>
        public string[] effectIndexTable2;
        public string[] effectDataTable;
        public bool expandPass = false;
        public string optionPm = "";
        public string headPm = "";
        public string headPfOffset = "";
        public string headCrOffset = "";
        public bool twoMountCtrl = false;

        public PassDivCondXml()
        {
        }


        public PassDivCondXml(PassDivCond passDivCond)
        {
            pq = passDivCond.pq;
            printerName = passDivCond.printerName;
            passCR = passDivCond.passCR;
            passPF = passDivCond.passPF;
            overLap = passDivCond.overLap;
            totalNozzle = passDivCond.totalNozzle;
            availNozzle = passDivCond.availNozzle;
            enableNozzle = passDivCond.enableNozzle;
            totalPass = passDivCond.totalPass;
            noUseNozzles = passDivCond.noUseNozzles;
            useNozzles = passDivCond.useNozzles;
            ngNozzleTop = passDivCond.ngNozzleTop;
            ngNozzleBottom = passDivCond.ngNozzleBottom;
            baseFeed = passDivCond.baseFeed;
            totalFeed = passDivCond.totalFeed;
            optionPm = passDivCond.optionPm;
            headPm = passDivCond.headPm;
            expandPass = passDivCond.expandPass;
            // Appending to the initial "" leaves a trailing comma, which toPassDivCond removes
            // with RemoveEmptyEntries.
            foreach (var x in passDivCond.feedTable)
                feedTable += x.ToString() + ",";
            foreach (var x in passDivCond.crOffsetTable)
                crOffsetTable += x.ToString() + ",";
            // An inner array with no elements leaves its slot null because += never runs;
            // toPassDivCond maps null back to an empty array.
            effectIndexTable2 = new string[passDivCond.effectIndexTable2.Count];
            for (int i = 0; i < effectIndexTable2.Length; i++)
            {
                foreach (var x in passDivCond.effectIndexTable2[i])
                    effectIndexTable2[i] += x.ToString() + ",";
            }
            // A null effectDataTable in the source stays null here instead of becoming an empty
            // array.
            if (passDivCond.effectDataTable != null)
            {
                effectDataTable = new string[passDivCond.effectDataTable.Length];
                for (int i = 0; i < effectDataTable.Length; i++)
                    effectDataTable[i] = passDivCond.effectDataTable[i].ToString();
            }
            foreach (var x in passDivCond.headPfOffset)
                headPfOffset += x.ToString() + ",";
            foreach (var x in passDivCond.headCrOffset)
                headCrOffset += x.ToString() + ",";
            twoMountCtrl=passDivCond.twoMountCtrl;
        }

        public PassDivCond toPassDivCond()
        {
            PassDivCond passDivCond=new PassDivCond();
            passDivCond.pq = pq;
            passDivCond.printerName = printerName;
            passDivCond.passCR = passCR;
            passDivCond.passPF = passPF;
            passDivCond.overLap = overLap;
            passDivCond.totalNozzle = totalNozzle;
            passDivCond.availNozzle = availNozzle;
            passDivCond.enableNozzle = enableNozzle;
            passDivCond.totalPass = totalPass;
            passDivCond.noUseNozzles = noUseNozzles;
            passDivCond.useNozzles = useNozzles;
            passDivCond.ngNozzleTop = ngNozzleTop;
            passDivCond.ngNozzleBottom = ngNozzleBottom;
            passDivCond.baseFeed = baseFeed;
            passDivCond.totalFeed = totalFeed;
            passDivCond.optionPm = optionPm;
            passDivCond.headPm = headPm;
            passDivCond.expandPass = expandPass;

            // RemoveEmptyEntries drops the empty piece after the trailing comma, so "4,8,12,"
            // parses to {4,8,12} and "" to an empty array; any non-numeric piece makes int.Parse
            // throw.
            var ss = feedTable.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            passDivCond.feedTable = Array.ConvertAll(ss, s => int.Parse(s));
            ss = crOffsetTable.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            passDivCond.crOffsetTable = Array.ConvertAll(ss, s => int.Parse(s));
            ss = pfOffsetTable.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            passDivCond.effectIndexTable2 = new List<string[]>();
            // A null effectIndexTable2 makes this loop throw; null entries inside it become empty
            // arrays through the ?? fallback.
            foreach (var x in effectIndexTable2)
                passDivCond.effectIndexTable2.Add((x ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            if (effectDataTable != null)
            {
                passDivCond.effectDataTable = new EffectImplementData[effectDataTable.Length];
                for (int i = 0; i < effectDataTable.Length; i++)
                    passDivCond.effectDataTable[i] = EffectImplementData.fromString(effectDataTable[i]);
            }
            // Both head offset tables default to empty arrays, so an empty string never reaches
            // int.Parse.
            passDivCond.headPfOffset = new int[0];
            if (headPfOffset != "")
            {
                ss = headPfOffset.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                passDivCond.headPfOffset = Array.ConvertAll(ss, s => int.Parse(s));
            }
            passDivCond.headCrOffset = new int[0];
            if (headCrOffset != "")
            {
                ss = headCrOffset.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                passDivCond.headCrOffset = Array.ConvertAll(ss, s => int.Parse(s));
            }
            passDivCond.twoMountCtrl = twoMountCtrl;
            return passDivCond;
        }



        /// <summary>
        /// Deserialises the whole file as a PassDivCondXml array and stamps each element's
        /// printerName with the file name minus folder and extension, e.g. "cond/P100.xml" gives
        /// "P100". XML errors surface as InvalidOperationException from Deserialize.
        /// </summary>
        public static PassDivCondXml[] LoadFromFile(string fileName)
        {
            var serializer = new XmlSerializer(typeof(PassDivCondXml[]));
            PassDivCondXml[] ret;
            using (var sr = new StreamReader(fileName, new UTF8Encoding(false)))
                ret = (PassDivCondXml[])serializer.Deserialize(sr);
            for (int i = 0; i < ret.Length; i++) ret[i].printerName = Path.GetFileNameWithoutExtension(fileName);
            return ret;
        }

        /// <summary>
        /// Opens the zip with a password produced by AesDecrypt and reads the entry named after the
        /// zip itself with a .WPS extension, e.g. "P100.zip" looks for "P100.WPS". Returns null
        /// after a console message when that entry is absent, so callers must check for null.
        /// </summary>
        public static PassDivCondXml[] LoadFromZipFile(string fileName)
        {
            var serializer = new XmlSerializer(typeof(PassDivCondXml[]));
            PassDivCondXml[] ret = null;
            using (var zf = new ZipFile(fileName))
            {
                zf.Password = CryptographyUtil.AesDecrypt("mIz3Z6c9VfRbOudZaX9S4t==");
                var entry = zf.GetEntry(Path.GetFileNameWithoutExtension(fileName) + ".WPS");
                if (entry == null)
                {
                    Console.WriteLine("1.txt が見つかりませんでした。");
                }
                else
                {
                    using (var sr = new StreamReader(zf.GetInputStream(entry), new UTF8Encoding(false)))
                    {
                        ret = (PassDivCondXml[])serializer.Deserialize(sr);
                        for (int i = 0; i < ret.Length; i++) ret[i].printerName = Path.GetFileNameWithoutExtension(fileName);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Overwrites fileName (append is false) with UTF-8 XML without a BOM, the same encoding
        /// LoadFromFile reads; printerName is not stored.
        /// </summary>
        public static void SaveToFile(PassDivCondXml[] conds, string fileName)
        {
            var serializer = new XmlSerializer(typeof(PassDivCondXml[]));
            using (var sw = new StreamWriter(fileName, false, new UTF8Encoding(false)))
                serializer.Serialize(sw, conds);
        }

    }
}
