/*
 * Loads a list of roaming plan names from a binary file and, on request, a numbered plan file that
 * is completed from the store's first plan of the same kind. TryLoadPlans builds the catalog by
 * reading a version byte, a 16-bit count and that many strings, capping the count at
 * ContactSettings.ScrollStep and padding with empty names up to that size. FindPlan matches a
 * trimmed name against the list and turns its zero-based index into a one-based plan number for
 * LoadPlan. LoadPlan reads the plan's fields and then merges the day, night and off-peak parts
 * from the base plan. The remaining static helpers wrap single string, file and reader calls
 * behind object parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace App
{
	internal partial class RoamPlanCatalog
	{
		private const byte NoVersion = 0;

		private const string PlanListFileName = "roam_plans.dat";

		private const string PlanFileNamePattern = "roam_plans%%.dat";

		private const Job.JobKind RoamPlanKind = (Job.JobKind)13;

		/// <summary>
		/// Index i names plan number i + 1; after TryLoadPlans returns a catalog, the list holds
		/// exactly ScrollStep entries, with empty strings filling the tail.
		/// </summary>
		public List<string> Plans;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public RoamPlanCatalog()
		{
			ReportFault();
			AttachInstance(this);
			Plans = new List<string>();
		}

		/// <summary>
		/// Returns true with a null catalog when flag 16384 is off, ScrollStep is not positive or
		/// the store has no plan of RoamPlanKind; returns false with a null catalog only when
		/// reading the list file throws, and showErrors decides whether a message box appears.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool TryLoadPlans(object store, ref RoamPlanCatalog catalog, bool showErrors)
		{
			string path;
			ushort count;

			catalog = null;
			if (ContactSettings.GetPrimaryFlag16384() == Toggle.Off)
			{
				return true;
			}
			if (ContactSettings.ScrollStep <= 0)
			{
				return true;
			}
			if (PlanStore.FindFirstPlanOfKind(store, RoamPlanKind) == null)
			{
				return true;
			}
			catalog = new RoamPlanCatalog();
			path = (string)JoinStrings(ContactSettings.AppDirectory, AppStrings.Resources2.byz(1986));
			count = 0;
			if (FileExists(path))
			{
				try
				{
					BinaryReader reader = new BinaryReader((Stream)OpenFile(path, FileMode.Open));
					try
					{
						byte version = ReadVersionByte(reader);
						// Any version other than zero reads no names, so count stays 0 and the
						// list ends up all empty rather than failing.
						if (version == 0)
						{
							count = ReadCount(reader);
							// Example: a stored count of 12 with ScrollStep 8 reads only the first
							// 8 names and leaves the rest of the file unread.
							if (count > ContactSettings.ScrollStep)
							{
								count = ContactSettings.ScrollStep;
							}
							for (int i = 0; i < count; i++)
							{
								catalog.Plans.Add((string)ReadPlanName(reader));
							}
						}
						CloseReader(reader);
					}
					finally
					{
						if (reader != null)
						{
							DisposeReader(reader);
						}
					}
				}
				catch
				{
					if (showErrors)
					{
						ShowError(SettingsLoader.ReadErrorText, SettingsLoader.we);
					}
					catalog = null;
					return false;
				}
			}
			// Runs from the number of names read, so a missing file gives ScrollStep empty
			// entries; FindPlan rejects empty search names, so those entries never match.
			for (int padIndex = count; padIndex < ContactSettings.ScrollStep; padIndex++)
			{
				catalog.Plans.Add("");
			}
			return true;
		}

		/// <summary>
		/// Returns null for a null catalog or name, or for a name that is empty after trimming;
		/// list entries are not trimmed, so a stored name with surrounding spaces never matches.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Job FindPlan(object store, object catalog, object name)
		{
			int planNumber = 0;

			// A pinned entry's alert may carry no name; that finds no plan.
			if (catalog == null || name == null)
			{
				return null;
			}
			name = TrimText(name);
			if (GetLength(name) <= 0)
			{
				return null;
			}
			for (int i = 0; i < CountPlans(((RoamPlanCatalog)catalog).Plans); i++)
			{
				if (PlanNameEquals(((RoamPlanCatalog)catalog).Plans[i], name))
				{
					// Example: a match at index 2 loads plan number 3, and the first match wins
					// over later duplicates.
					planNumber = i + 1;
					break;
				}
			}
			if (planNumber > 0)
			{
				return (Job)LoadPlanAt(store, planNumber);
			}
			return null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Job LoadPlan(object store, int planNumber)
		{
			Job plan = new Job(RoamPlanKind);
			// The plan number's decimal text replaces one resource string inside another to form
			// the file name.
			string path = (string)JoinPath(ContactSettings.AppDirectory, AppStrings.Resources2.byz(2034), ReplaceText(AppStrings.Resources2.byz(2054), AppStrings.Resources2.byz(2090), planNumber.ToString()));
			if (FileExists(path))
			{
				try
				{
					BinaryReader reader = new BinaryReader((Stream)OpenFile(path, FileMode.Open));
					try
					{
						byte version = ReadVersionByte(reader);
						// A version newer than PlanStore.FormatVersion skips reading and keeps the
						// empty new Job, which is still merged and returned, as is the empty Job
						// when the file is absent; only a failed field read discards it.
						if (version <= PlanStore.FormatVersion && !ReadFieldChecked(reader, plan, version))
						{
							plan = null;
						}
						CloseReader(reader);
					}
					finally
					{
						if (reader != null)
						{
							DisposeReader(reader);
						}
					}
				}
				catch
				{
					// A partly read plan is not used for billing, as in PlanStore.LoadPrefixPlan.
					ShowError(SettingsLoader.ReadErrorText, SettingsLoader.we);
					plan = null;
				}
			}
			if (plan == null)
			{
				return null;
			}
			// Without a base plan the loaded plan comes back unmerged.
			Job basePlan = PlanStore.FindFirstPlanOfKind(store, RoamPlanKind);
			if (basePlan == null)
			{
				return plan;
			}
			// The parts are passed by ref, so MergePart may replace the loaded plan's part
			// objects.
			PlanStore.MergePart<TaskBase>(ref plan.DayPart, basePlan.DayPart, false, true);
			PlanStore.MergePart<DelayedTask>(ref plan.NightPart, basePlan.NightPart, false, true);
			PlanStore.MergePart<ReadyTask>(ref plan.OffPeakPart, basePlan.OffPeakPart, false, true);
			return plan;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void ReportFault()
		{
			// Runs first in the constructor, before Plans is assigned.
			CacheHost.CacheManager.cab();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void AttachInstance(RoamPlanCatalog catalog)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void ClearPlans(object list)
		{
			((List<string>)list).Clear();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object JoinStrings(object first, object second)
		{
			return (string)first + (string)second;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool FileExists(object path)
		{
			return File.Exists((string)path);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object OpenFile(object path, FileMode mode)
		{
			return File.Open((string)path, mode);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static byte ReadVersionByte(object reader)
		{
			return ((BinaryReader)reader).ReadByte();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static ushort ReadCount(object reader)
		{
			return ((BinaryReader)reader).ReadUInt16();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ReadPlanName(object reader)
		{
			return ((BinaryReader)reader).ReadString();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void CloseReader(object reader)
		{
			((BinaryReader)reader).Close();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void DisposeReader(object reader)
		{
			((IDisposable)reader).Dispose();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static DialogResult ShowError(object text, object caption)
		{
			return MessageBox.Show((string)text, (string)caption);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object TrimText(object text)
		{
			return ((string)text).Trim();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int GetLength(object text)
		{
			return ((string)text).Length;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool PlanNameEquals(object first, object second)
		{
			// Uses string ==, an ordinal, case-sensitive comparison.
			return (string)first == (string)second;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int CountPlans(object list)
		{
			return ((List<string>)list).Count;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object LoadPlanAt(object store, int planNumber)
		{
			// Goes through LoadPlan, whose catch always shows a message box, whatever showErrors
			// was when the catalog was loaded.
			return LoadPlan(store, planNumber);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ReplaceText(object text, object oldValue, object newValue)
		{
			return ((string)text).Replace((string)oldValue, (string)newValue);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object JoinPath(object first, object second, object third)
		{
			return (string)first + (string)second + (string)third;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool ReadFieldChecked(object reader, object plan, int version)
		{
			// The version here is the file's byte widened to int; from LoadPlan it is never above
			// PlanStore.FormatVersion.
			return PlanStore.ReadPlanFields(reader, plan, version);
		}
	}
}
