/*
 * Keeps a library of assays in a file read through AfamRandomFile and moves assays between it,
 * cases and other libraries. Queries read the in-memory table inherited from AfamCase. Copy, add,
 * remove and rename operations each open the file, work on the loaded assays and end with
 * CloseLibrary; write operations call Store() before closing. The KeepOpen flag stops CloseLibrary
 * from closing, so a caller can chain several operations on one opened file. Assays copied into a
 * case get their reference property table reset and, in AMXL run mode, may trigger
 * tracking-license checkouts that depend on the sources already in the case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using BelneLia.TorroRex;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
	internal class AfamAssayLibrary : AfamCase, IAfamAssayLibrary
	{
		/// <summary>
		/// Checked first by every write method (add, remove, rename, update); while set they return
		/// false without touching the file.
		/// </summary>
		bool _isReadOnly = false;
		/// <summary>
		/// When set, assays added to the library have their raw data hidden and are flagged as
		/// library, non-editable assays.
		/// </summary>
		bool _hideRawData = false;
		/// <summary>
		/// While true, CloseLibrary does nothing, so the file stays open across several calls until
		/// the flag is cleared and a close runs.
		/// </summary>
		bool _keepOpen = false;
		/// <summary>
		/// Path used by OpenLibrary; falls back to LastFileName when null.
		/// </summary>
		string _fileName = null;

		/// <summary>
		/// Built-in libraries start read-only; MakeWritable can clear that later.
		/// </summary>
		public AfamAssayLibrary(AfamCaseManager manager, AfamRandomFile rfile, bool isBuiltIn) : base(manager, rfile)
		{
			_manager = manager;
			_isReadOnly = isBuiltIn;
			_hideRawData = false;
			_keepOpen = false;
			_fileName = rfile.FileName;
		}


		#region Global properties
		public bool IsReadOnly
		{
			get
			{
				return _isReadOnly;
			}
		}
		
		/// <summary>
		/// Read when an assay is added, not when it is read back.
		/// </summary>
		public bool HideRawData
		{
			set
			{
				_hideRawData = value;
			}
			get
			{
				return _hideRawData;
			}
		}
		
		/// <summary>
		/// Affects only CloseLibrary; OpenLibrary does not read it.
		/// </summary>
		public bool KeepOpen
		{
			set
			{
				_keepOpen = value;
			}
			get
			{
				return _keepOpen;
			}
		}
		#endregion
		
		#region Querying items
		/// <summary>
		/// Counts descriptions in the currently loaded table, so the result reflects whatever was
		/// last loaded.
		/// </summary>
		public int AssayCount
		{
			get
			{
				return _assayTable.AssayDescriptions.Count();
			}
		}
		
		
		/// <summary>
		/// Lazy iterator: names are read from the table when the caller enumerates, not when the
		/// property is read.
		/// </summary>
		public IEnumerable<string> AssayNames
		{
			get
			{
				foreach (IAfamAssayDescription ad in _assayTable.AssayDescriptions)
				{
					yield return ad.Name;
				}
			}
		}
		#endregion

		/// <summary>
		/// Returns null when no assay of that name exists; otherwise the assay's bulk value for the
		/// given property instance.
		/// </summary>
		public IAfamPropertyValue GetValueFromPropertyInstance(string name, IAfamPropertyInstance pi)
		{
			IAfamPropertyValue val = null;
			if (_assayTable.HasAssay(name))
			{
				val =  _assayTable.FindAssay(name).BulkProperty(pi);
			}
			
			return val;
		}
	
		/// <summary>
		/// First description whose name compares equal with culture-sensitive CompareTo; null if
		/// none. name must not be null.
		/// </summary>
		public IAfamAssayDescription AssayDescription(string name)
		{
			foreach (IAfamAssayDescription desc in _assayTable.AssayDescriptions)
			{
				if (name.CompareTo(desc.Name) == 0)
				{
					return desc;
				}
			}

			return null;
		}
		
		/// <summary>
		/// Out-of-range indexes give null rather than an exception. Count and ElementAt each walk
		/// the sequence.
		/// </summary>
		public IAfamAssayDescription AssayDescription(int index)
		{
			IEnumerable<IAfamAssayDescription> assayTable = _assayTable.AssayDescriptions;
			
			if(index < 0 || index >= assayTable.Count())
			{
				return null;
			}
			
			IAfamAssayDescription desc = assayTable.ElementAt(index);
			if(desc == null)
			{
				return null;
			}

			return desc;
		}

		/// <summary>
		/// A null tag returns null at once; a description with a null PIMSTag never matches,
		/// because CompareTo against null is nonzero.
		/// </summary>
		public IAfamAssayDescription AssayByPIMSTag(string pimsTag)
		{
			if (pimsTag == null)
			{
				return null;
			}

			foreach (IAfamAssayDescription desc in _assayTable.AssayDescriptions)
			{
				if (pimsTag.CompareTo(desc.PIMSTag) == 0)
				{
					return desc;
				}
			}
			
			return null;
		}

		/// <summary>
		/// Opens read-only and leaves closing to the caller, for example CloseOutLibrary.
		/// </summary>
		public void OpenForCopy()
		{
			OpenLibrary(true);
		}

		/// <summary>
		/// Works on the assays already loaded and never opens or stores the file. The found assay
		/// is removed from the in-memory library after the copy, and no Store follows, so the file
		/// itself keeps it.
		/// </summary>
		public IAfamAssay CopyAssayToCase(string libraryName, IAfamCase target, string nameInCase)
		{
			if (target == null)
			{
				return null;
			}
			
			AfamAssay assay = FindAssay(libraryName) as AfamAssay;
			if (assay == null)
			{
				return null;
			}
			
			AfamCase afcase = target as AfamCase;

			int nDownloadedCount = 0;
			int nPennWellCount = 0;
			int nAspenSuppliedCount = 0;
			// Tallies the target's existing sources before the copy adds a new one. Matching is
			// case-insensitive substring: a SourceReference "PennWell Ref" counts as PENN,
			// "System" as SYSTEM, and a FromSource "Downloaded" counts as downloaded. Descriptions
			// with a null FromSource are skipped entirely.
			foreach (IAfamAssayDescription desc in afcase.AssayDescriptions)
			{
				if ((desc != null) && (desc.FromSource != null))
				{
					if (desc.SourceReference != null)
					{
						if (desc.SourceReference.ToUpperInvariant().Contains("PENN"))
						{
							nPennWellCount++;
						}
						else if (desc.SourceReference.ToUpperInvariant().Contains("SYSTEM"))
						{
							nAspenSuppliedCount++;
						}
					}
					
					if (desc.FromSource.ToUpperInvariant().Contains("DOWNLOADED"))
					{
						nDownloadedCount++;
					}
				}
			}

			// An index of -1 is passed to the case's CopyAssay for every copy in this class.
			IAfamAssay newAssay = afcase.CopyAssay(assay, nameInCase, -1);
			RemoveAssay(assay); //remove from library
			
			// Only assays that did not come from a raw CSV have their reference property table
			// reset.
			if(!newAssay.IsFromRawCSV())
			{
				newAssay.RefSYSPropertyTable.Reset();
			}

			// Set only for read-only (built-in) libraries outside XLBuilder mode.
			if (_manager != null && (_manager.RunMode != RunMode.XLBuilder) && _isReadOnly)
			{//for integrated mode, databank data is used
				newAssay.AdvSetting.IsColdPropertyConsistency = true;
			}

			//for AMXL and AMGUI, not for PIMS/HYSYS/Plus
			if (_manager != null && (_manager.RunMode == RunMode.AMXL))
			{
				string srcReference = string.Empty;
				if (newAssay.Description != null && !string.IsNullOrEmpty(newAssay.Description.SourceReference))
				{
					srcReference = newAssay.Description.SourceReference;
				}
				//For BR&E data, we use system data, need to check out licenses of HYProp/PCW system assays
				if (srcReference.ToUpperInvariant().Contains("SYSTEM") && nAspenSuppliedCount == 0)
				{
					_manager.CheckoutTrackingLicense(2);
				}
				//If PennWell data is here, but there is no PennWell fluid package in Case, have to borrow a HP license
				else if (srcReference.ToUpperInvariant().Contains("PENN") && nPennWellCount == 0)
				{
					_manager.CheckoutTrackingLicense(1);
				}
				
				// License 4 is checked out only when the case had none of the three source kinds
				// before this copy, independent of the branch above.
				if (nAspenSuppliedCount == 0 && nPennWellCount == 0 && nDownloadedCount == 0)
				{
					_manager.CheckoutTrackingLicense(4);
				}
			}

			return newAssay;
		}
		
		// simplified open/close opertaions while copying
		
		public void CloseOutLibrary()
		{
			// Closes, reopens read-only and closes again; with KeepOpen set, both closes do
			// nothing and the reopen is skipped if the file is still held.
			CloseLibrary();
			OpenLibrary(true);
			CloseLibrary();
		}
		
		/// <summary>
		/// Index is checked against the description count, then used on Assays, so both sequences
		/// must list assays in the same order.
		/// </summary>
		public IAfamAssay CopyToCase(int index, IAfamCase target, string nameInCase)
		{
			if (target == null)
			{
				return null;
			}
			
			IEnumerable<IAfamAssayDescription> assayTable = _assayTable.AssayDescriptions;
			if(index < 0 || index >= assayTable.Count())
			{
				return null;
			}
			
			// Opened before the assay is read so the loaded assays are available during the copy.
			OpenLibrary(true); // Keep the library open while coping, clode later 
			
			 AfamAssay assay = Assays.ElementAt(index) as AfamAssay;
			
            // make a copy, otherwise "assay" will be removed from above destructor
            AfamAssayDescription assaydesc = new AfamAssayDescription(assay.Description as AfamAssayDescription);
			
			AfamCase afcase = target as AfamCase;
			
			int nWorksheetCount = 0;
			int nPennWellCount = 0;
			int nAspenSuppliedCount = 0;
			foreach (IAfamAssayDescription desc in afcase.AssayDescriptions)
			{
				if ((desc != null) && (desc.FromSource != null))
				{
					if (desc.SourceReference != null)
					{
						if (desc.SourceReference.ToUpperInvariant().Contains("PENN"))
						{
							nPennWellCount++;
						}
						else if (desc.SourceReference.ToUpperInvariant().Contains("SYSTEM"))
						{
							nAspenSuppliedCount++;
						}
					}
					
					if (desc.FromSource.ToUpperInvariant().Contains("DOWNLOADED"))
					{
						nWorksheetCount++;
					}
				}
			}

			// The library is closed right after the copy; all later steps work on the case's new
			// assay only.
			IAfamAssay newAssay = afcase.CopyAssay(assay, nameInCase, -1);
			CloseLibrary();
			
			if(!newAssay.IsFromRawCSV())
			{
				newAssay.RefSYSPropertyTable.Reset();
			}
			
			if (_manager != null && (_manager.RunMode != RunMode.XLBuilder) && _isReadOnly)
			{
				newAssay.AdvSetting.IsColdPropertyConsistency = true;
			}

			//for AMXL and AMGUI, not for PIMS/HYSYS/Plus
			if (_manager != null && (_manager.RunMode == RunMode.AMXL))
			{
				string srcReference = string.Empty;
				if (newAssay.Description != null && !string.IsNullOrEmpty(newAssay.Description.SourceReference))
				{
					srcReference = newAssay.Description.SourceReference;
				}
				//For BR&E data, we use system data, need to check out licenses of HYProp/PCW system assays
				if (srcReference.ToUpperInvariant().Contains("SYSTEM") && nAspenSuppliedCount == 0)
				{
					_manager.CheckoutTrackingLicense(2);
				}
				//If PennWell data is here, but there is no PennWell fluid package in Case, have to borrow a HP license
				else if (srcReference.ToUpperInvariant().Contains("PENN") && nPennWellCount == 0)
				{
					_manager.CheckoutTrackingLicense(1);
				}
			}

			//for AMXL and AMGUI, not for PIMS/HYSYS/Plus
			if (_manager != null && (_manager.RunMode == RunMode.AMXL))
			{
				if (nAspenSuppliedCount == 0 && nPennWellCount == 0 && nWorksheetCount == 0)
				{
					_manager.CheckoutTrackingLicense(4);
				}
			}

			return newAssay;
		}

		// simplified open/close opertaions while copying
		public IAfamAssay CopyToCase(string libraryName, IAfamCase target, string nameInCase)
		{
			// Same flow as the index overload, but looks the assay up by name, closes the library
			// on a miss, and also binds the new assay to the case's default reference fluid
			// package.
			if (target == null)
			{
				return null;
			}

			OpenLibrary(true); // Keep the library open while coping, clode later 
			
			// The library is closed before returning when the assay is not found.
			AfamAssay assay = FindAssay(libraryName) as AfamAssay;
			if (assay == null)
			{
				CloseLibrary();
				return null;
			}
			
			AfamCase afcase = target as AfamCase;
			
			int nWorksheetCount = 0;
			int nPennWellCount = 0;
			int nAspenSuppliedCount = 0;
			foreach (IAfamAssayDescription desc in afcase.AssayDescriptions)
			{
				if ((desc != null) && (desc.FromSource != null))
				{
					if (desc.SourceReference != null)
					{
						if (desc.SourceReference.ToUpperInvariant().Contains("PENN"))
						{
							nPennWellCount++;
						}
						else if (desc.SourceReference.ToUpperInvariant().Contains("SYSTEM"))
						{
							nAspenSuppliedCount++;
						}
					}
					
					if (desc.FromSource.ToUpperInvariant().Contains("DOWNLOADED"))
					{
						nWorksheetCount++;
					}
				}
			}

			IAfamAssay newAssay = afcase.CopyAssay(assay, nameInCase, -1);
			CloseLibrary();
			// Matches by exact ordinal name against DefaultRefsysFP; if no package matches, the
			// assay keeps whatever package CopyAssay gave it.
			IAfamAssayRefsys refsysFp = target.FluidPackages
				.FirstOrDefault(p => string.Equals(p.FluidPackageName, target.DefaultRefsysFP));
			
			if (refsysFp != null)
			{
				newAssay.RefsysFluidPkg = refsysFp;
			}
			
			if(!newAssay.IsFromRawCSV())
			{
				newAssay.RefSYSPropertyTable.Reset();
			}
			
			if (_manager != null && (_manager.RunMode != RunMode.XLBuilder) && _isReadOnly)
			{//for integrated mode, databank data is used
				newAssay.AdvSetting.IsColdPropertyConsistency = true;
			}

			//for AMXL and AMGUI, not for PIMS/HYSYS/Plus
			if (_manager != null && (_manager.RunMode == RunMode.AMXL))
			{
				string srcReference = string.Empty;
				if (newAssay.Description != null && !string.IsNullOrEmpty(newAssay.Description.SourceReference))
				{
					srcReference = newAssay.Description.SourceReference;
				}
				//For BR&E data, we use system data, need to check out licenses of HYProp/PCW system assays
				if (srcReference.ToUpperInvariant().Contains("SYSTEM") && nAspenSuppliedCount == 0)
				{
					_manager.CheckoutTrackingLicense(2);
				}
				//If PennWell data is here, but there is no PennWell fluid package in Case, have to borrow a HP license
				else if (srcReference.ToUpperInvariant().Contains("PENN") && nPennWellCount == 0)
				{
					_manager.CheckoutTrackingLicense(1);
				}
				
				if (nAspenSuppliedCount == 0 && nPennWellCount == 0 && nWorksheetCount == 0)
				{
					_manager.CheckoutTrackingLicense(4);
				}
			}

			return newAssay;
		}

		/// <summary>
		/// Copies by delegating to the target library's AddToLibrary, which opens, stores and
		/// closes the target file itself and returns false if the target is read-only.
		/// </summary>
		public bool CopyToLibrary(string libraryName, IAfamAssayLibrary target, string nameInCase)
		{
			if (target == null)
			{
				return false;
			}

			OpenLibrary(true); // Keep the library open while coping, clode later 

			AfamAssay assay = FindAssay(libraryName) as AfamAssay;
			if (assay == null)
			{
				CloseLibrary();
				return false;
			}

			AfamAssayLibrary alib = target as AfamAssayLibrary;

			// This library is closed before the target adds the assay; the assay object found
			// above is still passed to it.
			CloseLibrary();
			return alib.AddToLibrary(assay);
		}
		
		/// <summary>
		/// Copies into the case, then limits the micro-cut data shown to the range between the
		/// assay's initial and final boiling points. Unlike the other copy methods, it does no
		/// property-table reset or license checkout.
		/// </summary>
		public IAfamAssay CopyValidMicroCutTableToCase(string libraryName, IAfamCase target, string nameInCase)
		{
			if (target == null)
			{
				return null;
			}
			
			OpenLibrary(true); // Keep the library open while coping, clode later 

			AfamAssay assay = FindAssay(libraryName) as AfamAssay;
			if (assay == null)
			{
				CloseLibrary();
				return null;
			}
			
			IAfamAssay newAssayIAfamAssay = (target as AfamCase).CopyAssay(assay, nameInCase, -1);
			AfamAssay assayToCase = newAssayIAfamAssay as AfamAssay;

            if (newAssayIAfamAssay == null || assayToCase == null)
			{
				CloseLibrary();
				return null;
			}
			
			// Defaults used when the boiling points are not defined; each bound is replaced
			// separately, so an assay with only a defined final point keeps this lower default.
			Double lowerBound = -273.15;
			if (newAssayIAfamAssay.InitialBoilingPoint.VType == AfamValueType.Defined)
			{
				lowerBound = newAssayIAfamAssay.InitialBoilingPoint.ValueSI;
			}

			Double upperBound = 3000.00;
			if (newAssayIAfamAssay.FinalBoilingPoint.VType == AfamValueType.Defined)
			{
				upperBound = newAssayIAfamAssay.FinalBoilingPoint.ValueSI;
			}
			assayToCase.ShowValidMicroCutData(lowerBound, upperBound);

			CloseLibrary();
			return newAssayIAfamAssay;
		}
		
		/// <summary>
		/// Culture-sensitive comparison against every loaded description; name must not be null.
		/// </summary>
		public bool ContainsAssayName(string name)
		{
			foreach (IAfamAssayDescription desc in _assayTable.AssayDescriptions)
			{
				if (name.CompareTo(desc.Name) == 0)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Replaces any assay with the same name, copies the given assay into the library,
		/// normalizes its bulk properties and writes the file. Returns false for read-only
		/// libraries, null assays or a failed open.
		/// </summary>
		public bool AddToLibrary(IAfamAssay assay)
		{
			if (_isReadOnly)
			{
				return false;
			}

			if (assay == null)
			{
				return false;
			}

			// The library is opened for writing before the old entry is removed: opening loads the
			// file again and would bring a removed entry back.
			if (!OpenLibrary(false))
			{
				return false;
			}

			IEnumerable<IAfamAssayDescription> descs = _assayTable.AssayDescriptions;

			bool replace = false;
			
			// Same-name check uses the table loaded by OpenLibrary above, so it sees the file's
			// current contents.
			foreach (IAfamAssayDescription desc in descs)
			{
				if (assay.Name.CompareTo(desc.Name) == 0)
				{
					replace = true;
					break;
				}
			}

			if (replace)
			{
				IAfamAssay existing = FindAssay(assay.Name);
				RemoveAssay(existing);
			}


			// The library gets its own copy; later edits to the caller's assay do not reach it.
			AfamAssay newAssay = CopyAssay(assay, assay.Name, -1) as AfamAssay;
			if (newAssay == null)
			{
				return false;
			}

			// Runs before hiding raw data so the hidden tables are built from an assay whose
			// property list is already normalized.
			SetLibraryProperties(newAssay);
			// The source assay's raw, component and distillation data feed the adjusted table
			// before the copy's raw data is hidden.
			if (_hideRawData)
			{
				newAssay.HideRawDataAdjustedTable(assay.MergedRawData, assay.ComponentData, assay.DistillationData);
				newAssay.HideRawData();
				newAssay.IsFromLibrary = true;
				newAssay.IsEditInput = false;
			}

			// Store must come before CloseLibrary, or the change is lost with the open file.
			Store();
			CloseLibrary();
			return true;
		}
		
		/// <summary>
		/// Writes and closes after a run of AddToLibraryNoOpenClose calls, which do neither.
		/// </summary>
		public void CloseOutAfterBuild()
		{
			Store();
			CloseLibrary();
		}
		
		/// <summary>
		/// Same steps as AddToLibrary without opening, storing or closing; the caller must have the
		/// library open and must call Store, for example through CloseOutAfterBuild, for the change
		/// to reach the file.
		/// </summary>
		public bool AddToLibraryNoOpenClose(IAfamAssay assay)
		{
			if (_isReadOnly)
			{
				return false;
			}

			if (assay == null)
			{
				return false;
			}

			IEnumerable<IAfamAssayDescription> descs = _assayTable.AssayDescriptions;

			bool replace = false;
			
			foreach (IAfamAssayDescription desc in descs)
			{
				if (assay.Name.CompareTo(desc.Name) == 0)
				{
					replace = true;
					break;
				}
			}

			if (replace)
			{
				IAfamAssay existing = FindAssay(assay.Name);
				RemoveAssay(existing);
			}

			AfamAssay newAssay = CopyAssay(assay, assay.Name, -1) as AfamAssay;
			if (newAssay == null)
			{
				return false;
			}

			SetLibraryProperties(newAssay);
			if (_hideRawData)
			{
				newAssay.HideRawDataAdjustedTable(assay.MergedRawData, assay.ComponentData, assay.DistillationData);
				newAssay.HideRawData();
				newAssay.IsFromLibrary = true;
				newAssay.IsEditInput = false;
			}
			return true;
		}

		/// <summary>
		/// Opens for writing, removes by name and stores only if something was removed; the library
		/// is closed either way.
		/// </summary>
		public bool RemoveFromLibrary(string name)
		{
			if (_isReadOnly)
			{
				return false;
			}

			OpenLibrary(false);
			
			bool removed = RemoveAssay(name);

			if(removed)
			{
				Store();
			}

			CloseLibrary();

			return removed;
		}

		/// <summary>
		/// Maps the index to a name through the description table, then removes by name;
		/// out-of-range indexes return false.
		/// </summary>
		public bool RemoveFromLibrary(int index)
		{
			if (_isReadOnly)
			{
				return false;
			}

			IEnumerable<IAfamAssayDescription> assayTable = _assayTable.AssayDescriptions;
			int len = assayTable.Count();
			if(index < 0 || index >= len)
			{
				return false;
			}
			
			IAfamAssayDescription desc = assayTable.ElementAt(index);

			return RemoveFromLibrary(desc.Name);
		}

		/// <summary>
		/// The existence check uses the table loaded before opening; the rename is stored only when
		/// RenameAssay reports success.
		/// </summary>
		public bool RenameAssayInLibrary(string oldName, string newName)
		{
			if (_isReadOnly)
			{
				return false;
			}

			if (oldName == null || newName == null)
			{
				return false;
			}

			if (_assayTable.HasAssay(oldName) == false)
			{
				return false;
			}

			OpenLibrary(false);
			bool renamed = _assayTable.RenameAssay(oldName, newName);
			if (renamed)
			{
				Store();
			}

			CloseLibrary();
			
			return renamed;
		}

		/// <summary>
		/// Replaces an assay as remove, add, then rename. Example: name "A" with an assay named "B"
		/// removes A, adds B, then renames B to A, so the entry keeps its old name.
		/// </summary>
		public bool UpdateAssayInLibrary(string name, IAfamAssay assay)
		{
			if (_isReadOnly)
			{
				return false;
			}

			if (name == null)
			{
				return false;
			}

			if (assay == null)
			{
				return false;
			}

			if (!_assayTable.HasAssay(name))
			{
				return false;
			}

			bool ret = false;		
			
			// Each inner call opens and closes on its own; with KeepOpen false, the file is closed
			// and reopened between the steps.
			OpenLibrary(false);

			ret = RemoveFromLibrary(name);
			if (!ret)
			{
				return false;
			}
			
			ret = AddToLibrary(assay);
			if (!ret)
			{
				return false;
			}

			// Rename is needed only when the incoming assay's name differs, compared with
			// culture-sensitive CompareTo.
			if (name.CompareTo(assay.Name) != 0)
			{
				ret = RenameAssayInLibrary(assay.Name, name);
			}

			CloseLibrary();

			return ret;
		}

		public override void Load()
		{
			base.Load();
		}
		
		/// <summary>
		/// Opens and loads the file only when no random file is held yet; if one is, the isReadOnly
		/// argument has no effect and nothing is reloaded. Returns false when the file or
		/// LastFileName does not exist.
		/// </summary>
		public bool OpenLibrary(bool isReadOnly)
		{
			// _rfile being null is the only trigger for opening and loading; a loaded library is
			// not reloaded here.
			if (_rfile == null)
			{
				_rfile = new AfamRandomFile();
				if (null == _fileName)
				{
					_fileName = LastFileName;
				}
                // This check runs after _rfile has been assigned, so returning here still leaves a
                // file object held.
                if (File.Exists(_fileName) == false)
                    return false;
				if (_fileName != null)
				{
					if (isReadOnly)
					{
						_rfile.Open(_fileName, FileMode.Open, FileAccess.Read);
					}
					else
					{
						_rfile.Open(_fileName, FileMode.Open, FileAccess.ReadWrite);
					}
					Load();
				}
			}

            // The final result depends on LastFileName, not on _fileName.
            if (File.Exists(LastFileName) == false)
                return false;
			return true;
		}
		
		/// <summary>
		/// All closes in this class go through here so KeepOpen can suppress them.
		/// </summary>
		private void CloseLibrary()
		{
			if (!_keepOpen)
			{
				Close();
			}
		}

		/// <summary>
		/// Brings an assay's detail property list in line with DescriptionBulkProperties and
		/// ensures standard viscosity and distillation instances exist, then refreshes the
		/// description's bulk details from the assay.
		/// </summary>
		private void SetLibraryProperties(AfamAssay assay)
		{
			AfamUnitTable table = AfamUnitTable.GetTable();
			IAfamUnitDimension dim = table.FindDimension("Temperature");
			IAfamUnitValue stdunit = dim.FindValue("F");
			double[] cutpoints = new double[] { 1.0, 5.0, 10.0, 30.0, 50.0, 70.0, 90.0, 95.0, 99.0 };
			double[] param_viscosities = new double[] { 37.78, 98.89 }; //100°F and 210°F
			
			AfamAssayDescription assayDesc = assay.Description as AfamAssayDescription;
			IAfamPropertyInstanceList pil = assayDesc.DetailProperties;

			//Delete all old bulk properties without metadata (i.e., library: ontop version with old library files )
			//One of metadata is PropertyAttribute
			//An easy way to hide some bulk properties in the future release.
			List<IAfamPropertyInstance> assayPropertyInstances = new List<IAfamPropertyInstance>();
			// Collected first and removed afterwards so the PropertyInstances sequence is not
			// changed while it is enumerated.
			foreach (IAfamPropertyInstance pi in pil.PropertyInstances)
			{
				string name = pi.Property.Name;
				bool bFound = false;
				for (int i = 0; i < DescriptionBulkProperties.Count(); i++)
				{
					if (string.Compare(name, DescriptionBulkProperties[i]) == 0)
					{
						bFound = true;
						break;
					}
				}

				if (!bFound)
				{
					assayPropertyInstances.Add(pi);
				}
			}
			// KinematicViscosity and the two distillation names are not in
			// DescriptionBulkProperties, so any of their instances are passed to
			// RemovePropertyInstance here too.
			foreach (var pi in assayPropertyInstances)
			{
				pil.RemovePropertyInstance(pi);
			}

			// Adds one empty instance for each listed property that has none; existing instances
			// are kept unchanged.
			for (int i = 0; i < DescriptionBulkProperties.Count(); i++)
			{
				if (!pil.PropertyInstancesForProperty(DescriptionBulkProperties[i]).Any())
				{
					pil.CreatePropertyInstance(DescriptionBulkProperties[i]);
				}
			}
			// Each viscosity parameter is matched within 0.1 of its SI value: an instance at 37.8
			// counts for 37.78, while one at 40 matches neither point.
			var kvis = pil.PropertyInstancesForProperty("KinematicViscosity");
			if (kvis.Any())
			{
				//check for existing instances, that 100 is defined in C and 210 in C or F.
				bool[] param_kvisFound = new bool[param_viscosities.Count()];
				foreach (IAfamPropertyInstance pi in kvis)
				{
					for (int i = 0; i < param_viscosities.Count(); i++)
					{
						// Instances with a null or undefined parameter never count as matches.
						if (pi.Parameter != null &&
							pi.Parameter.VType == AfamValueType.Defined &&
							Math.Abs(pi.Parameter.ValueSI - param_viscosities[i]) < 0.1)
						{
							param_kvisFound[i] = true;
						}
					}
				}

				// A missing viscosity point is added once all existing instances have been checked.
				for (int i = 0; i < param_viscosities.Count(); i++)
				{
					if (!param_kvisFound[i])
					{
						pil.CreatePropertyInstance("KinematicViscosity").Parameter.ValueSI = param_viscosities[i];
					}
				}
			}
			else
			{
				for (int i = 0; i < param_viscosities.Count(); i++)
				{
					pil.CreatePropertyInstance("KinematicViscosity").Parameter.ValueSI = param_viscosities[i];
				}
			}

			// Example: existing instances at 10, 50 and 90 leave six points to create (1, 5, 30,
			// 70, 95 and 99), each with method TBP.
			var distmass = pil.PropertyInstancesForProperty("Distillation Mass @ X Pct");
			if (distmass.Any())
			{
				//check for existing instances, that all 9 cutpoints are defined, if not create
				bool[] distfound = new bool[cutpoints.Count()];
				foreach (IAfamPropertyInstance pi in distmass)
				{
					for (int i = 0; i < cutpoints.Count(); i++)
					{
						if (pi.Parameter != null &&
							pi.Parameter.VType == AfamValueType.Defined &&
							Math.Abs(pi.Parameter.ValueSI - cutpoints[i]) < 0.1)
						{
							distfound[i] = true;
						}
					}
				}

				// A missing cut point is added once all existing instances have been checked.
				for (int i = 0; i < cutpoints.Count(); i++)
				{
					if (!distfound[i])
					{
						IAfamPropertyInstance newpi = pil.CreatePropertyInstance("Distillation Mass @ X Pct");
						newpi.Method = "TBP";
						newpi.Parameter.ValueSI = cutpoints[i];
					}
				}
			}
			else
			{
				for (int i = 0; i < cutpoints.Count(); i++)
				{
					IAfamPropertyInstance newpi = pil.CreatePropertyInstance("Distillation Mass @ X Pct");
					newpi.Method = "TBP";
					newpi.Parameter.ValueSI = cutpoints[i];
				}
			}

			// Same cut points, tolerance and TBP method as the mass distillation block, applied to
			// the volume distillation property.
			var distvol = pil.PropertyInstancesForProperty("Distillation Vol @ X Pct");
			if (distvol.Any())
			{
				//check for existing instances, that all 9 cutpoints are defined, if not create
				bool[] distfound = new bool[cutpoints.Count()];
				foreach (IAfamPropertyInstance pi in distvol)
				{
					for (int i = 0; i < cutpoints.Count(); i++)
					{
						if (pi.Parameter != null &&
							pi.Parameter.VType == AfamValueType.Defined &&
							Math.Abs(pi.Parameter.ValueSI - cutpoints[i]) < 0.1)
						{
							distfound[i] = true;
						}
					}
				}

				for (int i = 0; i < cutpoints.Count(); i++)
				{
					if (!distfound[i])
					{
						IAfamPropertyInstance newpi = pil.CreatePropertyInstance("Distillation Vol @ X Pct");
						newpi.Method = "TBP";
						newpi.Parameter.ValueSI = cutpoints[i];
					}
				}
			}
			else
			{
				for (int i = 0; i < cutpoints.Count(); i++)
				{
					IAfamPropertyInstance newpi = pil.CreatePropertyInstance("Distillation Vol @ X Pct");
					newpi.Method = "TBP";
					newpi.Parameter.ValueSI = cutpoints[i];
				}
			}

			// Called last so the description reflects the final property list.
			assayDesc.UpdateBulkDetails(assay);
		}

		/// <summary>
		/// Turns on the flag that makes every write method return false.
		/// </summary>
		public void MakeReadOnly()
		{
			_isReadOnly = true;
		}

		public void MakeWritable()
		{
			_isReadOnly = false;
		}

		/// <summary>
		/// Names of the bulk properties a library assay keeps; SetLibraryProperties removes any
		/// other property instance and creates an empty one for each name missing.
		/// </summary>
		private static string[] DescriptionBulkProperties = new string[] {
			"StdLiquidDensity", "MONClear", "RONClear", "DONClear", "CetaneNumber", "SmokePt", "TotalAcidNumber",
			"BromineNumber", "AnilinePoint", "WaxContent", "Watson K", "AsphalteneByWt", "BasicNitrogenByWt",
			"ConradsonCarbonByWt", "RamsCarbonResidueByWt", "NickelByWt", "NitrogenByWt", "SulfurByWt",
			"MercaptanSulfurByWt", "VanadiumByWt", "MetalByWt", "MicroCarbonResidueByWt", "FreezePoint", "PourPoint",
			"CloudPoint", "Penetration", "SofteningPoint", "RVP", "TVP", 
			"AromByVol", "AromByWt", "NaphthenesByVol", "NaphthenesByWt", "ParaffinsByVol", "ParaffinsByWt", 
			"CarbonByWt", "HydrogenByWt", "CtoHRatioByWt", 
			"AromaticCarbon_Ca", "NaphthenicCarbon_Cn"};
	}
}
