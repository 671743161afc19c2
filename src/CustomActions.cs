/*
 * Windows Installer custom actions that look at the local processor through WMI and store the
 * result in installer properties for later conditions. Each public action first writes a "no"
 * value into its property, then asks a private helper to query Win32_Processor, and overwrites the
 * property only on a match. The helpers catch and log their own WMI errors and return an empty
 * name or a zero ID. The actions treat that result as unknown, log it and still return Success.
 * Neither action reads the other's property, and they share no mutable static state.
 */
using System;
using Microsoft.Deployment.WindowsInstaller;
using System.Management;

namespace ProcIDInstallerCustomActions
{
    /// <summary>
    /// Holds only static members; the [CustomAction] methods are entry points that receive the
    /// installer session, and the other methods are helpers for them.
    /// </summary>
    public class CustomActions
    {
        // Check if this is an Intel processor
        [CustomAction]
        public static ActionResult IsIntelProcessor(Session session)
        {
            // Session.Log
            session.Log("Begin IsIntelProcessor");

	        // The property is set to "false" before the query, so an empty name or an exception
	        // still leaves a defined value for installer conditions.
	        try
	        {
	            // Assume failure
	            session["IS_INTEL_PROCESSOR"] = "false";

                // Get CPU Processor Name
                string CPUNAME = GetProcessorName(session);

                // Perform CPU Name comparison
                if (!String.IsNullOrEmpty(CPUNAME))
                {
                    // The match is a case-insensitive substring test on the WMI Name, so "Intel(R)
                    // Core(TM) i7-4900MQ" passes on the first term, and a name that contains only
                    // one of the other two words also passes.
                    if ((CPUNAME.ToLower().Contains("intel")) || (CPUNAME.ToLower().Contains("celeron")) || (CPUNAME.ToLower().Contains("pentium")))
                    {
                        session.Log($"IsIntelProcessor: PASS for the Intel CPU = {CPUNAME}");

                        // Success
                        session["IS_INTEL_PROCESSOR"] = "true";
                    }
                    else
                    {
                        session.Log($"IsIntelProcessor: This is a non-Intel CPU = {CPUNAME}");
                    }
                }
                else
                {
                    // Reached when GetProcessorName caught a WMI error or the Name was blank after
                    // trimming; the property stays "false" and the action still returns Success.
                    session.Log($"Error: IsIntelProcessor failed for Processor with empty Brandstring");
                }
	        }
	        catch (Exception ex)
	        {
                // GetProcessorName handles its own query errors, so exceptions reaching this catch
                // come from other calls in the try block, such as the session itself.
                session.Log($"Error: IsIntelProcessor failed with error: {ex.Message}");

		        // Unlike the empty-name path, this reports Failure to Windows Installer.
		        return ActionResult.Failure;
	        }

	        // Success
	        return ActionResult.Success;
        }


        /// <summary>
        /// Each row is an inclusive range, with column 0 as the lower bound and column 1 as the
        /// upper bound, compared against the number from GetProcessorID. The rows are not sorted
        /// and some overlap, so their order has no meaning: 0x106E5 lies in {0x106E0, 0x1F6EF} and
        /// also in wider rows such as {0x10660, 0x1F66F}.
        /// </summary>
        private static readonly ulong[,] LegacySupportedProcessors = {{0x0F00, 0xFF1F},
                                                                    {0x0F20, 0xFF2F},
                                                                    {0x0690, 0xF69F},
                                                                    {0x06D0, 0xF6DF},
                                                                    {0x06E0, 0xF6EF},
                                                                    {0x0F30, 0xFF3F},
                                                                    {0x0F40, 0xFF4F},
                                                                    {0x0F60, 0xFF6F},
                                                                    {0x06F0, 0xF6FF},
                                                                    {0x10660, 0x1F66F},
                                                                    {0x10670, 0x1F67F},
                                                                    {0x106C0, 0x1F6CF},
                                                                    {0x106D0, 0x1F6DF},
                                                                    {0x106A0, 0x1F6AF},
                                                                    {0x106E0, 0x1F6EF},
                                                                    {0x106F0, 0x1F6FF},
                                                                    {0x20650, 0x2F65F},
                                                                    {0x20660, 0x2F66F},
                                                                    {0x206C0, 0x2F6CF},
                                                                    {0x206E0, 0x2F6EF},
                                                                    {0x206F0, 0x2F6FF},
                                                                    {0x206A0, 0x2F6AF},
                                                                    {0x206D0, 0x2F6DF},
                                                                    {0x30650, 0x3F66F},
                                                                    {0x30670, 0x3F67F},
                                                                    {0x306A0, 0x3F6AF},
                                                                    {0x306C0, 0x3F6CF},
                                                                    {0x306D0, 0x3F6DF},
                                                                    {0x306E0, 0x3F6EF},
                                                                    {0x306F0, 0x3F6FF},
                                                                    {0x40650, 0x4F65F},
                                                                    {0x40660, 0x4F66F},
                                                                    {0x40670, 0x4F67F},
                                                                    {0x406C0, 0x4F6CF},
                                                                    {0x406D0, 0x4F6DF},
                                                                    {0x406E0, 0x406EF},
                                                                    {0x406F0, 0x4F6FF},
                                                                    {0x50650, 0x5065F},
                                                                    {0x50660, 0x506BF},
                                                                    {0x506C0, 0x506CF},
                                                                    {0x506E0, 0x506EF},
                                                                    {0x506F0, 0x506FF},
                                                                    {0x606A0, 0x606AF},
                                                                    {0x606C0, 0x606CF},
                                                                    {0x706A0, 0x706AF},
                                                                    {0x706E0, 0x706EF},
                                                                    {0x806A0, 0x806AF},
                                                                    {0x806C0, 0x806CF},
                                                                    {0x806D0, 0x806DF},
                                                                    {0x806E0, 0x806EF},
                                                                    {0x90660, 0x9066F},
                                                                    {0x906E0, 0x906EF},
                                                                    {0x906C0, 0x906CF},
                                                                    {0xA0650, 0xA065F},
                                                                    {0xA0660, 0xA066F},
                                                                    {0xA0670, 0xA067F}};

        // Check if this is a Legacy Supported Processor CPUID Range
        [CustomAction]
        public static ActionResult IsLegacySupportedProcessor(Session session)
        {
            // Session.Log
            session.Log("Begin IsLegacySupportedProcessor");

            // "#0" is written first so that a zero ID or an exception still leaves the property at
            // the not-supported value.
            try
            {
                // Assume failure
                session["IS_LEGACY_PROCESSOR"] = "#0";

                // Get CPU Processor ID
                ulong CPUID = GetProcessorID(session);

                // Perform CPU ID comparison
                if (CPUID != 0)
                {
                    // GetLength(0) gives the row count; the loop never stops at a hit, so every
                    // row is tested.
                    for (int i=0; i<LegacySupportedProcessors.GetLength(0); i++) {
                        // Both bounds are inclusive, so an ID equal to either end of a row
                        // matches.
                        if (LegacySupportedProcessors[i, 0] <= CPUID && CPUID <= LegacySupportedProcessors[i, 1]) {
                            // This is logged once for each matching row, so overlapping rows give
                            // one ID several PASS lines; the ID is printed in decimal, so 0x106E5
                            // appears as 67301.
                            session.Log($"IsLegacySupportedProcessor: PASS for CPUID = {CPUID}");

                            // Success
                            session["IS_LEGACY_PROCESSOR"] = "#1";
                        }
                    }   

                    // The property is the only record of a match, so it is read back to decide
                    // whether to log the miss.
                    if (session["IS_LEGACY_PROCESSOR"] == "#0")
                    {
                        session.Log($"IsLegacySupportedProcessor: This CPU is not Supported = {CPUID}");
                    }
                }
                else
                {
                    // Zero is returned both for a failed query and for a value that could not be
                    // parsed, so this message covers both cases.
                    session.Log($"Error: IsLegacySupportedProcessor failed for Processor with empty CPUID");
                }
            }
            catch (Exception ex)
            {
                // Only exceptions escaping this block lead to Failure, and by then the property
                // may already hold "#0".
                session.Log($"Error: IsLegacySupportedProcessor failed with error: {ex.Message}");

                return ActionResult.Failure;
            }

            // Success
            return ActionResult.Success;
        }


        // "FFFBFBFF000106E5" -> last 5 hex digits "106E5" as processor ID
        static ulong GetProcessorID(Session session)
        {
            // Stays 0 when the query returns no rows or the first conversion throws; the caller
            // checks for this zero.
            ulong cpuID = 0;

            // If an exception occurs partway through the loop, the value from any earlier row is
            // kept and returned.
            try
            {
                // Queries every Win32_Processor instance in root\CIMV2; the using block disposes
                // the searcher once the loop ends.
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Processor"))
                {
                    // Each row overwrites cpuID, so the last row returned wins. Substring(11)
                    // keeps characters from index 11 onward, so "FFFBFBFF000106E5" yields "106E5",
                    // which is parsed in base 16 as 0x106E5. A null ProcessorId or a string
                    // shorter than 11 characters throws and ends in the catch.
                    foreach (var item /* ManagementBaseObject */ in searcher.Get())
                    {
                        //Not all CPUs support ProcessorId property
                        cpuID = Convert.ToUInt64(item["ProcessorId"].ToString().Trim().Substring(11), 16);
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is only logged; the caller then sees 0 and logs its own empty-CPUID
                // message.
                session.Log($"Error: GetProcessorID failed with error: {ex.Message}");
            }

            return cpuID;
        }

        // Intel(R) Core(TM) i7-4900MQ CPU @ 2.80GHz
        static string GetProcessorName(Session session)
        {
            // Empty is the "unknown" value that the caller tests with IsNullOrEmpty.
            string cpuName = String.Empty;

            try
            {
                // Runs the same query as GetProcessorID separately, so each action makes its own
                // WMI round trip.
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Processor"))
                {
                    foreach (var item /* ManagementBaseObject */ in searcher.Get())
                    {
                        // The last row wins; Trim strips surrounding whitespace, and a null Name
                        // throws at ToString and lands in the catch.
                        cpuName = item["Name"].ToString().Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is only logged; the caller receives an empty string, or the name from
                // an earlier row if one was read.
                session.Log($"Error: GetProcessorName failed with error: {ex.Message}");
            }

            return cpuName;
        }
    }
}
