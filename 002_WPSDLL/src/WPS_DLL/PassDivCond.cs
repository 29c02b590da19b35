/*
 * Holds the pass division settings of one print quality and derives values from them.
 * EstimateWholePass hands its work to a PassDivider built from these settings. MakePrintEffects
 * loads one PrintEffect per effect table row into printEffects, keyed by row ID.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace WPS_DLL
{
    /// <summary>
    /// Pass division conditions of one print quality (PassDivCondXml is its file form)
    /// </summary>
    public class PassDivCond
    {
        public string pq = "";
        public string printerName = "";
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
        public int[] feedTable;
        public int[] crOffsetTable;
        public List<string[]> effectIndexTable2;
        public EffectImplementData[] effectDataTable;
        public bool expandPass;
        public string optionPm = "";
        public string headPm = "";
        public int[] headPfOffset;
        public int[] headCrOffset;
        public bool twoMountCtrl;
        // set from the printer's answer and the job
        public Dictionary<string, PrintEffect> printEffects;
        public int moeResolution;
        public int nozzleResolution;
        public int paperWidth;
        public int blankLines;
        public int efNum;

        public int EstimateWholePass(int imageHeight)
        {
            // Only the image height matters to the estimate here: the width is 0 and
            // nozzleResolution is passed along.
            return new PassDivider(this, new Size(0, imageHeight), 1, nozzleResolution, 0).EstimateWholePass(imageHeight);
        }

        /// <summary>
        /// Reads the effect file of each effectDataTable row from baseDirectory; false when one can't be read
        /// </summary>
        public bool MakePrintEffects(string baseDirectory, int bitPerPix, string ngNozzle)
        {
            // Entries that are empty or not integers are dropped, so "3,,x,7" gives 3 and 7.
            var ngNozzles = new List<int>();
            foreach (var no in ngNozzle.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                if (int.TryParse(no, out int nozzle))
                    ngNozzles.Add(nozzle);
            // Each call replaces the dictionary. A null effectDataTable leaves it empty and
            // returns true.
            printEffects = new Dictionary<string, PrintEffect>();
            foreach (var data in effectDataTable ?? new EffectImplementData[0])
            {
                try
                {
                    // A repeated ID overwrites the earlier effect. Each effect is built with
                    // totalNozzle and the parsed NG nozzles.
                    printEffects[data.ID] = new PrintEffect(Path.Combine(baseDirectory, data.effectFileName),
                        data.offsetCr, data.offsetPF, totalNozzle, bitPerPix, ngNozzles);
                }
                catch (Exception)
                {
                    // Any failure stops the loop. Effects built before it stay in printEffects.
                    return false;
                }
            }
            return true;
        }
    }
}
