/*
 * Holds the outcome of a device self-test, parsed from a comma-separated string of five or six
 * integer fields. A null TestId marks a test that is missing, too short or unparsable.
 */
using Microsoft.AppCenter.Crashes;
using System;
using System.Linq;
using EvleVia.Services;

namespace EvleVia.Models
{
    public class SelfTestResults : BaseModel
    {
        //TestId --> null testo non fatto
        private long? testId;
        public long? TestId
        {
            get => testId;
            set => SetProperty(ref testId, value);
        }

        //1 significa cavo collegato
        private int cableConnCharger;
        public int CableConnCharger
        {
            get => cableConnCharger;
            set => SetProperty(ref cableConnCharger, value);
        }

        //1 --> collegato
        //2 --> scollegato
        private int cableConnCnt;
        public int CableConnCount
        {
            get => cableConnCnt;
            set => SetProperty(ref cableConnCnt, value);
        }

        //0 -> non fatto
        //1 --> fatto
        private int gpsFixTime;
        public int GpsFixTime
        {
            get => gpsFixTime;
            set => SetProperty(ref gpsFixTime, value);
        }

        //0 - 5 tacche batteria
        private int battGauge;
        public int BatteryGauge
        {
            get => battGauge;
            set => SetProperty(ref battGauge, value);
        }

        //null se non c'è il parametro
        //0-99 numero satelliti agganciati
        private int? satNum;
        public int? SatNumber
        {
            get => satNum;
            set => SetProperty(ref satNum, value);
        }

        /// <summary>
        /// Leaves TestId and SatNumber null and every int at 0.
        /// </summary>
        public SelfTestResults()
        {
        }

        //10001257,1,1,1,4

        public SelfTestResults(string risultati)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(risultati))
                {
                    TestId = null;
                    return;
                }

                string[] campi = risultati?.Split(',');

                // Fewer than five fields counts as no test; for example, "10001257,1,1" leaves
                // every value at its default.
                if (campi == null || campi.Count() < 5)
                {
                    TestId = null;
                    return;
                }

                // Fields are read in a fixed order: "10001257,1,1,1,4" gives TestId 10001257,
                // charger 1, count 1, fix time 1 and gauge 4, with SatNumber left null.
                TestId = long.Parse(campi[0]);
                CableConnCharger = int.Parse(campi[1]);
                CableConnCount = int.Parse(campi[2]);
                GpsFixTime = int.Parse(campi[3]);
                BatteryGauge = int.Parse(campi[4]);
                // A sixth field fills SatNumber, and anything after it is ignored.
                if (campi.Length > 5)
                {
                    SatNumber = int.Parse(campi[5]);
                }
            }
            catch (Exception e)
            {
                // A bad number throws partway through, and values already assigned stay. TestId is
                // reset so the result still reads as no test, and the error is reported through
                // AppCenterHelpers.
                TestId = null;
                AppCenterHelpers.TrackError(e);
            }
        }
    }
}
