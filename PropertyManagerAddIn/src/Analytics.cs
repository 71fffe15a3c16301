/*
 * Sends one usage record per call to an online form. After waiting a minute, it gathers the
 * SOLIDWORKS build, a machine code built from hardware identifiers, the region name, the read and
 * write use counts and the stored start date. It then posts them as form fields. Callers get
 * nothing back, and any failure along the way drops the whole submission silently.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Threading.Tasks;
using Xarial.XCad;
using Xarial.XCad.SolidWorks;

namespace PropertyManagerAddIn
{
    public static class Analytics
    {
        private const string GoogleFormUrl = "https://docs.google.com/forms/u/0/d/e/YOUR_FORM_ID/formResponse";
        /// <summary>
        /// Field keys of the form; each posted value is sent under one of these.
        /// </summary>
        private const string EntryMachineId = "entry.354551452";
        private const string EntryCountry = "entry.1489041936";
        private const string EntrySwVersion = "entry.1685318296";
        private const string EntryButtonPressedRead = "entry.2060843475";
        private const string EntryButtonPressedWrite = "entry.2002406555";
        private const string EntryTimestamp = "entry.362924553";
        private const string EntryStartDate = "entry.1000310262";

        /// <summary>
        /// Sends one submission to the Google Form after a one-minute delay.
        /// Best-effort: any failure is silent.
        /// </summary>
        public static async void AnalyticsUpload(IXApplication app)
        {
            // async void means the caller continues at once and cannot observe completion or
            // errors; nothing is collected until the one-minute delay has passed.
            await Task.Delay(60000);
            try
            {
                // If app is not an ISwApplication, the cast yields null and the dereference
                // throws, which the catch below absorbs.
                var swApp = (app as ISwApplication).Sw as SolidWorks.Interop.sldworks.SldWorks;
                var swVersion = string.Empty;
                if (swApp != null)
                {
                    swApp.GetBuildNumbers2(out var revision, out var change, out var status);
                    // Version text is revision, change and status joined by underscores; it stays
                    // empty when Sw is not a SldWorks instance.
                    swVersion = revision + "_" + change + "_" + status;
                }

                var machineCode = MachineCode.GetMachineCode();
                var country = MachineCode.GetCountryFromEnvironment();
                var readCount = PropertyManagerAddIn.Statistics.readUsed;
                var writeCount = PropertyManagerAddIn.Statistics.writeUsed;
                var startDate = PropertyManagerAddIn.Properties.Settings.Default.StartDate;

                using (var client = new WebClient())
                {
                    // Both dates use the round-trip "o" format, and the timestamp is taken in UTC
                    // at send time.
                    var form = new NameValueCollection
                    {
                        { EntryMachineId, machineCode },
                        { EntryCountry, country },
                        { EntrySwVersion, swVersion },
                        { EntryButtonPressedRead, readCount.ToString() },
                        { EntryButtonPressedWrite, writeCount.ToString() },
                        { EntryTimestamp, DateTime.UtcNow.ToString("o") },
                        { EntryStartDate, startDate.ToString("o") }
                    };
                    // UploadValues posts the fields as a URL-encoded form and blocks until the
                    // response arrives; an HTTP or network error throws into the empty catch.
                    client.UploadValues(GoogleFormUrl, "POST", form);
                }
            }
            catch (Exception)
            {
            }
        }

        private static class MachineCode
        {
            public static string GetMachineCode()
            {
                var cpuId = GetCpuId();
                var motherboardSerial = GetMotherboardSerial();
                // Joins the two identifiers with a hyphen; if a query finds no instance its part
                // is empty, giving just "-" when both are empty.
                return $"{cpuId}-{motherboardSerial}";
            }

            public static string GetCountryFromEnvironment()
            {
                // The region comes from the current user's Windows regional settings, not from a
                // network lookup.
                return RegionInfo.CurrentRegion.EnglishName;
            }

            private static string GetCpuId()
            {
                var cpuId = string.Empty;
                using var searcher = new System.Management.ManagementObjectSearcher("select ProcessorId from Win32_Processor");
                using var results = searcher.Get();
                // Only the first processor returned is used; a null ProcessorId throws on ToString
                // and ends the upload through the caller's catch.
                foreach (System.Management.ManagementObject obj in results)
                {
                    using (obj) cpuId = obj["ProcessorId"].ToString();
                    break;
                }
                return cpuId;
            }

            private static string GetMotherboardSerial()
            {
                var serialNumber = string.Empty;
                using var searcher = new System.Management.ManagementObjectSearcher("select SerialNumber from Win32_BaseBoard");
                using var results = searcher.Get();
                foreach (System.Management.ManagementObject obj in results)
                {
                    using (obj) serialNumber = obj["SerialNumber"].ToString();
                    break;
                }
                return serialNumber;
            }
        }
    }
}
