/*
 * Holds an assay's descriptive record: dates, who characterized it, origin, lab, tags and notes.
 * It also carries three separate AfamAssayStatus values, Status, CCStatus and MCStatus, each
 * settable on its own.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamAssayDescription
    {
        DateTime AssayDate { get; set; }
        /// <summary>
        /// Being AfamAssayStatus, these accept aliases such as Dirty, which read back as Failed.
        /// </summary>
        AfamAssayStatus CCStatus { get; set; }
        DateTime CharacterizationDate { get; set; }
        string CharacterizationNotes { get; set; }
        string CharacterizedBy { get; set; }
        string Country { get; set; }
        string Description { get; set; }
        string FromSource { get; set; }
        string LaboratoryName { get; set; }
        string Name { get; set; }
        string PIMSTag { get; set; }
        string Region { get; set; }
        DateTime SampleDate { get; set; }
        string SampleId { get; set; }
        string SourceReference { get; set; }
        AfamAssayStatus Status { get; set; }
        string Well { get; set; }
        AfamAssayStatus MCStatus { get; set; }
    }
}
