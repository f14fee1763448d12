// Stand-ins for outside code that can't be had here: the HL7 data types library, and the security,
// configuration, EIS, NUMI and bed-management operations services, which answer from stubs/data.xml.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using BMS.DataContracts;
using BMS.Facade.Data;
using BMS.ServicesWrapper.Proxy;
using InfoWorld.HL7.ITS;
using Stubs;

namespace InfoWorld.HL7.ITS
{
    public record II(string root, string extension);

    public class CD
    {
        public string displayName { get; set; }
    }
}

namespace BMS.ServicesWrapper.Proxy
{
    public class ExchangeAuthentication
    {
        public Guid AuthenticationID { get; set; }
    }

    public class ExchangeItem
    {
        public ExchangeLevelOfCare[] LevelOfCareArray { get; set; }
        public string Message { get; set; }
    }

    public class ExchangeLevelOfCare
    {
        public string SiteCode { get; set; }
        public string PatientSsn { get; set; }
        public int? LevelOfCare { get; set; }
        public DateTime AssignmentDate { get; set; }
    }
}

namespace Stubs
{
    [XmlRoot("Data")]
    public class StubData
    {
        [XmlAttribute] public string Domain, Message;
        [XmlElement("Entry")] public List<EntryData> Entries = new List<EntryData>();
        [XmlElement("Patient")] public List<PatientData> Patients = new List<PatientData>();
        [XmlElement("Record")] public List<RecordData> Records = new List<RecordData>();

        private static StubData current;

        public static StubData Current
        {
            get { return current ?? Load(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, ConfigurationManager.AppSettings["StubsDataFile"]))); }
        }

        public static StubData Load(string xml)
        {
            return current = (StubData)new XmlSerializer(typeof(StubData)).Deserialize(new StringReader(xml));
        }

        public static SiteData Site(II id)
        {
            return Current.Entries.SelectMany(e => e.Sites).FirstOrDefault(s => s.Id == id.extension);
        }
    }

    public class EntryData
    {
        [XmlAttribute] public string Domain, Calendar;
        [XmlElement("Site")] public List<SiteData> Sites = new List<SiteData>();
    }

    public class SiteData
    {
        [XmlAttribute] public string Id, Number, TimeZone;
        [XmlElement("Ward")] public List<string> Wards = new List<string>();
    }

    public class PatientData
    {
        [XmlAttribute] public string Id, Ssn;
    }

    public class RecordData
    {
        // Site: the site number the record answers for, where NUMI sends another site code.
        [XmlAttribute] public string Site, SiteCode, Ssn, Level;
        [XmlAttribute] public DateTime Date;
    }
}

namespace BMS.ServicesWrapper.Security
{
    public class SecurityFactory
    {
        public static SecurityFactory InstanceWindows = new SecurityFactory();

        public string GetCurrentDomain()
        {
            return StubData.Current.Domain;
        }
    }
}

namespace BMS.Facade
{
    public static class FacadeManager
    {
        public static ConfigurationClient ConfigurationInterface = new ConfigurationClient();
    }

    public class ConfigurationClient
    {
        public IList<NumiEntry> GetNumiEntries(string domain)
        {
            return StubData.Current.Entries.Where(e => e.Domain == domain).Select(e => new NumiEntry
            {
                Calendar = new Calendar { Id = new II("Calendar", e.Calendar) },
                Sites = e.Sites.Select(s => new VistaSite { Id = new II("VistA", s.Id), Number = s.Number }).ToList()
            }).ToList();
        }

        public VistASettings GetVistASettings(II id)
        {
            SiteData site = StubData.Site(id);
            if (site == null)
                return null;
            return new VistASettings { SiteTimeZone = site.TimeZone == null ? null : new CD { displayName = site.TimeZone } };
        }
    }
}

namespace BMS.ServicesWrapper.EIS
{
    public class EISFactory
    {
        public static EISFactory InstanceWindows = new EISFactory();

        public IList<Ward> GetWardsByVistaSiteId(II id)
        {
            SiteData site = StubData.Site(id);
            return (site == null ? new List<string>() : site.Wards).Select(w => new Ward { Id = new II("Ward", w) }).ToList();
        }

        public Patient GetPatientBySsn(II ssn, II vistaSiteId)
        {
            PatientData patient = StubData.Current.Patients.FirstOrDefault(p => p.Ssn == ssn.extension);
            return patient == null ? null : new Patient { Id = new II("Patient", patient.Id) };
        }
    }
}

namespace BMS.ServicesWrapper.BMService
{
    public static class BMSFactory
    {
        public static InpatientClient InpatientSoapClientWindows = new InpatientClient();
        public static OperationsClient BedManagerOperationsClientWindows = new OperationsClient();
    }

    public class InpatientClient
    {
        public ExchangeItem GetLevelOfCareBySite(ExchangeAuthentication auth, string sites)
        {
            string[] asked = sites.Split(',');
            ExchangeLevelOfCare[] found = StubData.Current.Records.Where(r => asked.Contains(r.Site ?? r.SiteCode)).Select(r => new ExchangeLevelOfCare
            {
                SiteCode = r.SiteCode,
                PatientSsn = r.Ssn,
                LevelOfCare = r.Level == null ? null : int.Parse(r.Level),
                AssignmentDate = r.Date.ToUniversalTime()
            }).ToArray();
            return new ExchangeItem { LevelOfCareArray = found, Message = found.Length == 0 ? StubData.Current.Message : null };
        }
    }

    public class OperationsClient
    {
        public List<LevelOfCareData> Saved = new List<LevelOfCareData>();

        public void SaveLevelOfCare(LevelOfCareData item)
        {
            Saved.Add(item);
            Console.WriteLine("Saved level of care: patient {0}, level {1}, assigned {2:s}, wards {3}",
                item.PatientId.extension, item.LevelOfCare, item.AssignmentDate, string.Join(",", item.WardsId.Select(w => w.extension)));
        }
    }
}
