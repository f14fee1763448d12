/*
 * Data holders with no logic: NumiEntry pairs one calendar with its VistA sites as the
 * configuration client returns them, and LevelOfCareData carries one patient's level of care,
 * assignment date and ward ids to SaveLevelOfCare.
 */
using System;
using System.Collections.Generic;
using InfoWorld.HL7.ITS;

namespace BMS.Facade.Data
{
    public class NumiEntry
    {
        public Calendar Calendar { get; set; }
        public IList<VistaSite> Sites { get; set; }
    }

    public class Calendar
    {
        public II Id { get; set; }
    }

    public class VistaSite
    {
        public II Id { get; set; }
        public string Number { get; set; }
    }

    public class VistASettings
    {
        public CD SiteTimeZone { get; set; }
    }

    public class Patient
    {
        public II Id { get; set; }
    }

    public class Ward
    {
        public II Id { get; set; }
    }
}

namespace BMS.DataContracts
{
    public class LevelOfCareData
    {
        public DateTime AssignmentDate { get; set; }
        public string LevelOfCare { get; set; }
        public II PatientId { get; set; }
        /// <summary>
        /// The tests expect every ward of the record's site in this list, such as both wards of the
        /// first sample site.
        /// </summary>
        public List<II> WardsId { get; set; }
    }
}
