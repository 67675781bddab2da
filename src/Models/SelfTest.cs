/*
 * Describes one self-test run of a device as returned by the service, with the HTTP outcome fields
 * inherited from BaseApiResponseModel. Statuses 1 and 2 count as running until the expected
 * duration plus one second has passed since the start time, or since the request time when no
 * start is known. TestIsTimeout and TestInProgress derive from that rule, and TestStatStr chooses
 * a translated label from it. The date strings show local time. Results parses the raw Risultati
 * text into a cached SelfTestResults on first use.
 */
using System;
using Newtonsoft.Json;
using EvleVia.Resources;

namespace EvleVia.Models
{
    public class SelfTest : BaseApiResponseModel
    {
        #region Campi comuni rest
        [JsonProperty("IdTest")]
        public int IdTest { get; set; }

        [JsonProperty("IdDevice")]
        public string Uid { get; set; }

        [JsonProperty("StatoTest")]
        public int TestStatus { get; set; }

        /// <summary>
        /// Splits the comma-separated SelftestStatusesValues and indexes it by TestStatus for
        /// statuses 0 to 4. For example, status 3 takes the fourth entry. Running statuses past
        /// their timeout show the timeout label instead.
        /// </summary>
        public string TestStatStr
        {
            get
            {
                try
                {
                    string[] statuses = TranslationResources.SelftestStatusesValues.Split(',');
                    switch (TestStatus)
                    {
                        case 1:
                        case 2:
                            if (TestIsTimeout)
                            {
                                return TranslationResources.SelftestStatusTimeout;
                            }
                            else
                            {
                                return statuses[this.TestStatus];
                            }

                        case 0:
                        case 3:
                        case 4:
                            return statuses[this.TestStatus];
                    }
                }
                catch (Exception)
                {
                    //ignored
                }

                // Reached for statuses outside 0 to 4, or when the list has too few entries and
                // indexing throws into the catch.
                return TranslationResources.SelftestStatusUnknown;
            }
        }

        public bool TestIsTimeout 
        {
            get
            {
                if (TestStatus == 1 || TestStatus == 2)
                {
                    if (RequestDateToDevice !=null)
                    {
                        if (RequestDateToDevice is DateTime)
                        {
                            int checkResult = -1;
                            // prendo in considerazione prima la data di start rispetto all'ora di richiesta
                            if (StartTestDate != null && !string.IsNullOrWhiteSpace(StartDateString))
                            {
                                try
                                {
                                    var currentTime = DateTime.UtcNow;
                                    // Example: a start at 10:00:00 with DurataPrevista 60 gives a
                                    // check time of 10:01:01. A read at 10:01:02 then counts as a
                                    // timeout. Times are compared to the UTC clock, so the stored
                                    // values are read as UTC.
                                    var checkTime =
                                        ((DateTime)StartTestDate).AddSeconds((this.DurataPrevista + 1));
                                    checkResult = currentTime.CompareTo(checkTime);
                                }
                                catch (Exception)
                                {
                                    // ignored
                                }
                            }
                            else
                            {
                                try
                                {
                                    var currentTime = DateTime.UtcNow;
                                    var checkTime = ((DateTime)RequestDateToDevice).AddSeconds((this.DurataPrevista + 1));
                                    checkResult = currentTime.CompareTo(checkTime);
                                }
                                catch (Exception)
                                {
                                    // ignored
                                }
                            }

                            // Only a moment strictly after the check time counts. If the
                            // computation threw, checkResult stays -1, which means no timeout.
                            if (checkResult > 0)
                            {
                                return true;
                            }
                        }
                    }
                   
                }

                return false;

            }
        }
        /// <summary>
        /// Statuses 0, 3 and 4 never count as in progress. Statuses 1 and 2 count only until
        /// TestIsTimeout turns true.
        /// </summary>
        public bool TestInProgress 
        {
            get
            {
                if (TestStatus == 1 || TestStatus == 2)
                {
                    return !TestIsTimeout;

                }

                return false;
            }
        }
        
        /// <summary>
        /// Expected length of the test in seconds, as used by AddSeconds in TestIsTimeout.
        /// </summary>
        [JsonProperty("DurataPrevista")]
        public int DurataPrevista { get; set; }

        [JsonProperty("DataRichiestaDevice", Required = Required.Default, NullValueHandling = NullValueHandling.Include)]
        public DateTime? RequestDateToDevice { get; set; }

        /// <summary>
        /// Shows the request time converted to local time as "dd/MM/yyyy HH:mm", or "" when there
        /// is none.
        /// </summary>
        public string RequestDateString
        {
            get
            {
                try
                {
                    if (RequestDateToDevice != null)
                    {
                        return ((DateTime)RequestDateToDevice).ToLocalTime().ToString("dd/MM/yyyy HH:mm");
                    }
                }
                catch (Exception)
                {
                    //ignored
                }

                return "";
            }
        }
        
        [JsonProperty("DataInizioTest", Required = Required.Default, NullValueHandling = NullValueHandling.Include)]
        public DateTime? StartTestDate { get; set; }

        /// <summary>
        /// Besides display, a non-empty value here is one of the conditions TestIsTimeout needs
        /// before it uses the start time.
        /// </summary>
        public string StartDateString
        {
            get
            {
                try
                {
                    if (StartTestDate != null)
                    {
                        return ((DateTime)StartTestDate).ToLocalTime().ToString("dd/MM/yyyy HH:mm");
                    }
                }
                catch (Exception)
                {
                    //ignored
                }

                return "";
            }
        }

        [JsonProperty("DataFineTest", Required = Required.Default, NullValueHandling = NullValueHandling.Include)]
        public DateTime? EndTestDate { get; set; }

        public string EndDateString
        {
            get
            {
                try
                {
                    if (EndTestDate != null)
                    {
                        return ((DateTime)EndTestDate).ToLocalTime().ToString("dd/MM/yyyy HH:mm");
                    }
                }
                catch (Exception)
                {
                    //ignored
                }

                return "";
            }
        }

        /// <summary>
        /// Raw result text that Results parses.
        /// </summary>
        [JsonProperty("Risultati", Required = Required.Default, NullValueHandling = NullValueHandling.Include)]
        public string Risultati { get; set; }

        #endregion

        #region Campo Risultati

        private SelfTestResults selfTestResults;

        /// <summary>
        /// Builds a new SelfTestResults from Risultati when none is cached or the cached one has
        /// TestId 0 or less. A parse without a positive TestId is therefore redone on every read,
        /// while a later change to Risultati after a good parse is not picked up.
        /// </summary>
        public SelfTestResults Results
        {
            get
            {
                if (selfTestResults == null || selfTestResults.TestId<=0)
                {
                    selfTestResults = new SelfTestResults(Risultati);
                }

                return selfTestResults;
            }
        }
        #endregion
    }

}
