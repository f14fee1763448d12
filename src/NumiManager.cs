/*
 * Keeps one scheduler command per configured calendar entry. Each run of a command reads
 * level-of-care records from the inpatient SOAP service and saves them. Site numbers are sent in
 * comma-separated batches, one service call per batch. Each returned record is matched to the
 * wards of its site and to a patient found by SSN, then its dates are converted to the site's time
 * zone. Start must come before Stop, and calling Start twice throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BMS.Facade;
using BMS.DataContracts;
using BMS.Facade.Data;
using BMS.ServicesWrapper.Security;
using BMS.ServicesWrapper.BMService;
using BMS.ServicesWrapper.EIS;
using BMS.ServicesWrapper.Proxy;
using BMS.Schedulers;
using BMS.Schedulers.Managers;
using BMS.Utils;
using HL7DT = InfoWorld.HL7;

namespace BMS.Numi
{
    public class NumiManager
    {
        // Singleton
        public static NumiManager Instance { get { return instance; } }
        /// <summary>
        /// Created once when the type is initialized and shared by every caller.
        /// </summary>
        private static NumiManager instance = new NumiManager(); // NET 3.5 compliant lazy instantiation

        /// <summary>
        /// The only state guarding the lifecycle: Start throws when it is already true, and Stop
        /// does nothing when it is false.
        /// </summary>
        private bool isStarted = false;

        public void Start()
        {
            if (isStarted)
                throw new InvalidOperationException();
            isStarted = true;
            // RefreshCommands can also be called later on its own to replace the registered
            // commands with the current configuration.
            RefreshCommands();
        }

        public void Stop()
        {
            if (!isStarted)
                return;
            isStarted = false;
            SchedulerManager.Instance.RemoveCommands<NumiCommand>();
        }

        public void RefreshCommands()
        {
            var domain = SecurityFactory.InstanceWindows.GetCurrentDomain();
            IList<NumiEntry> calendarEntries = FacadeManager.ConfigurationInterface.GetNumiEntries(domain);
            // Keyed by calendar Id, so two entries with the same calendar make ToDictionary throw
            // and nothing is registered.
            var dic = calendarEntries.ToDictionary(s => s.Calendar.Id, s => new NumiCommand(s.Sites));
            SchedulerManager.Instance.SetCommands(dic);
        }
    }

    public class NumiCommand : BaseCommand
    {
        /// <summary>
        /// Site Number is the batch and lookup key throughout DoRun, and Id is used for the ward
        /// and settings lookups.
        /// </summary>
        public IList<VistaSite> vistASites;

        private static BmsLogger logger = new BmsLogger("Numi:");

        public NumiCommand(IList<VistaSite> vistASites)
        {
            this.vistASites = vistASites;
        }

        protected override void DoRun(Scheduler scheduler)
        {
            // The key is turned into a Guid before the guarded block below, so a value that is not
            // a Guid throws out of DoRun instead of being traced.
            string key = System.Configuration.ConfigurationManager.AppSettings["NumiSvcAuthenticationKey"];
            if (string.IsNullOrEmpty(key))
            {
                logger.LogError("NumiSvcAuthenticationKey not found in appSettings section of the config file!");
                return;
            }

            StringBuilder sites = new StringBuilder();
            var wardsIds = new Dictionary<string, List<HL7DT.ITS.II>>();
            ExchangeAuthentication auth = new ExchangeAuthentication();
            auth.AuthenticationID = new Guid(key);
            // Determine number of sites to process for each call
            int maxNumberOfSitesPerCall = 0;
            try
            {
                // A missing or non-numeric setting falls back to 5. With 0 or a negative value,
                // count (at least 1) never equals it, so every site goes into the single final
                // call.
                maxNumberOfSitesPerCall = int.Parse(System.Configuration.ConfigurationManager.AppSettings["NumiMaxNumberOfSitesPerCall"]);
            }
            catch { maxNumberOfSitesPerCall = 5; }
            try
            {
                int count = 0;
                var dic = new Dictionary<string, ExchangeItem>();
                TimeZoneInfo infoTo = null;
                VistASettings vistaSettings = null;
                // Generate a dictionary consisting of sites and their corresponding nursing units.
                foreach (VistaSite site in vistASites)
                {
                    // Add throws on a repeated site Number, which the outer catch turns into the
                    // end of the whole run.
                    wardsIds.Add(site.Number, EISFactory.InstanceWindows.GetWardsByVistaSiteId(site.Id).Select(w => w.Id).ToList());
                    sites.Append(site.Number);
                    sites.Append(",");
                    count++;

                    // For example, 12 sites with a batch size of 5 give calls for sites 1-5 and
                    // 6-10 here, and the remaining 2 go to the leftover call below.
                    if (count == maxNumberOfSitesPerCall)
                    {
                        // Trim ending ','
                        if (sites.Length > 0)
                        {
                            // Drops the trailing comma, so "A,B," becomes "A,B". The joined string
                            // is also the key of dic.
                            sites = sites.Remove(sites.Length - 1, 1);
                            // Call NUMI Web service
                            dic.Add(sites.ToString(), BMSFactory.InpatientSoapClientWindows.GetLevelOfCareBySite(auth, sites.ToString()));
                        }
                        count = 0;
                        sites.Clear();
                    }
                }

                // Sends the last partial batch; count is zero here only when the site total is a
                // multiple of the batch size.
                if (count > 0)
                {
                    // Trim ending ','
                    if (sites.Length > 0)
                    {
                        sites = sites.Remove(sites.Length - 1, 1);

                        // Call NUMI Web service
                        dic.Add(sites.ToString(), BMSFactory.InpatientSoapClientWindows.GetLevelOfCareBySite(auth, sites.ToString()));
                    }
                }

                foreach (var pair in dic)
                {
                    // A null response gets only an INFO log entry and does not stop the other
                    // batches.
                    if (pair.Value == null)
                        logger.LogFormat(BmsLogger.Level.INFO, "Numi scheduler - sites: {0}  An unkown error has occurred.", pair.Key);
                    else if (pair.Value.LevelOfCareArray == null || pair.Value.LevelOfCareArray.Length == 0)
                    {
                        if (!string.IsNullOrEmpty(pair.Value.Message))
                            logger.LogFormat(BmsLogger.Level.INFO, "Numi scheduler - sites: {0} Message: {1}", pair.Key, pair.Value.Message);
                        else
                            logger.LogFormat(BmsLogger.Level.INFO, "Numi scheduler - sites: {0} No items returned.", pair.Key);
                    }
                    else
                    {
                        foreach (var levelOfCare in pair.Value.LevelOfCareArray)
                        {
                            // A record whose SiteCode is not one of this command's sites gets null
                            // wards, so Translate discards it.
                            LevelOfCareData item = Translate(levelOfCare, wardsIds.ContainsKey(levelOfCare.SiteCode) ? wardsIds[levelOfCare.SiteCode] : null);

                            //check if item is not null and patientId != null
                            if (item != null && item.PatientId != null)
                            {
                                // Resolves the site code back to its VistA site Id, which is
                                // needed to look up that site's time zone settings.
                                HL7DT.ITS.II vistaId = vistASites.Any(s => s.Number == levelOfCare.SiteCode)
                                                        ? vistASites.First(s => s.Number == levelOfCare.SiteCode).Id
                                                        : null;

                                if (vistaId != null)
                                {
                                    vistaSettings = FacadeManager.ConfigurationInterface.GetVistASettings(vistaId);
                                    if (vistaSettings != null && vistaSettings.SiteTimeZone != null)
                                    {
                                        // FindSystemTimeZoneById throws when the display name is
                                        // not a known system id, and the outer catch then ends the
                                        // run for all remaining records.
                                        infoTo = TimeZoneInfo.FindSystemTimeZoneById(vistaSettings.SiteTimeZone.displayName);
                                        TimeZoneUtil.ConvertObjectDates(item, false, infoTo);
                                    }
                                }

                                // The record is saved even when no time zone was found, in which
                                // case its dates are stored as received.
                                BMSFactory.BedManagerOperationsClientWindows.SaveLevelOfCare(item);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Records saved before the exception stay saved, and later records in this run are
                // skipped.
                Tracer.TraceException(ex);
            }
        }

        /// <summary>
        /// Returns null when no wards are known. PatientId is null when no patient matches the SSN,
        /// and the caller skips both cases.
        /// </summary>
        private static LevelOfCareData Translate(ExchangeLevelOfCare obj, List<HL7DT.ITS.II> wards)
        {
            // if cannot find specific wards to map to Bed, discard record.
            if (wards == null)
                return null;

            LevelOfCareData item = new LevelOfCareData();

            item.AssignmentDate = obj.AssignmentDate;
            // A missing level is kept as null instead of being stored as an empty string.
            item.LevelOfCare = obj.LevelOfCare.HasValue ? obj.LevelOfCare.Value.ToString() : null;
            Patient patient = EISFactory.InstanceWindows.GetPatientBySsn(new HL7DT.ITS.II("SSN", GetSsn(obj.PatientSsn)), null);
            item.PatientId = patient != null ? patient.Id : null;
            item.WardsId = wards;

            return item;
        }

        /// <summary>
        /// Example: "123456789" becomes "123-456789" and then "123-45-6789". Values that already
        /// contain a dash, or are shorter than 9 characters, are returned unchanged.
        /// </summary>
        private static string GetSsn(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;
            else if (value.Contains("-") || value.Length < 9)
                return value;
            else
            {
                return value.Insert(3, "-").Insert(6, "-");
            }
        }
    }
}
