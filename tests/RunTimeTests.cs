/*
 * Drives RunTime.RunTimeExecute through its named states against a throwaway app/data tree and a
 * stub Windows directory, then checks the comma-separated name/value string it hands back and the
 * service and site record files it leaves. Each test gets a fresh instance: the constructor points
 * windir at the stubs, clears old records and builds the tree, and Dispose deletes the tree.
 * Execute wraps the two calls the protocol needs, and ServiceState reads back what a service
 * install wrote.
 */
using System;
using System.Diagnostics;
using System.IO;
using PELSATOR;
using Xunit;

// RunTime keeps its new variables and logger in statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MCBridge.Tests
{
    public class RunTimeTests : IDisposable
    {
        private readonly string windows;
        private readonly string stubs;
        /// <summary>
        /// A new GUID in "N" form gives each test instance its own temporary root, so leftover
        /// files from one test cannot reach another.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "mcbridge-" + Guid.NewGuid().ToString("N"));
        private readonly string app;
        private readonly string data;

        public RunTimeTests()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries until a folder holds a "stubs" directory; there is
            // no other way out of the loop.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                // BaseDirectory ends with a separator, and without the trim GetDirectoryName would
                // only strip that separator and the loop would never climb.
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            stubs = Path.Combine(dir, "stubs");
            windows = Path.Combine(stubs, "Windows");
            // RunTime resolves its Windows paths through windir, so the stub tree stands in for
            // the system folder.
            Environment.SetEnvironmentVariable("windir", windows);
            foreach (string records in new[] { "Services", "Sites" })
            {
                // The stub tree is shared by all tests, so any service or site records left by an
                // earlier test are removed first.
                if (Directory.Exists(Path.Combine(windows, records))) Directory.Delete(Path.Combine(windows, records), true);
            }

            app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
            data = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
            // Empty executables are enough for the stub services to start; the SIRouter failure
            // test deletes one to make its start fail.
            File.WriteAllText(Path.Combine(app, "SIRouter.exe"), "");
            File.WriteAllText(Path.Combine(app, "MCService.exe"), "");
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private string Variables(string role = "SERVER")
        {
            // Variables are passed as alternating name,value items, with the paths quoted because
            // they may contain commas.
            return string.Format("MYCOURTSAPPDIRECTORY,\"{0}\",MYCOURTSDATADIRECTORY,\"{1}\",ISWIN64BIT,TRUE,VERSION,5.1,MCCOMPUTERROLE,{2}",
                app, data, role);
        }

        private static string Execute(string variables, string state)
        {
            // Seeded with -5 so the assertion only passes if the call really writes 0.
            int returnVal = -5;
            string newVariables = null;
            // The true call runs the state and returns the length of the result string.
            int length = new RunTime().RunTimeExecute(0, variables, state, 0, ref returnVal, ref newVariables, true);
            Assert.Equal(0, returnVal);
            // The false call with empty inputs is expected to return 0 and to hand over a string
            // of exactly the length reported above.
            Assert.Equal(0, new RunTime().RunTimeExecute(0, "", "", 0, ref returnVal, ref newVariables, false));
            Assert.Equal(length, newVariables.Length);
            return newVariables;
        }

        private string ServiceState(string name)
        {
            string record = Path.Combine(windows, "Services", name);
            // A service record keeps its state on the second line; null means the service was
            // never installed or was removed.
            return File.Exists(record) ? File.ReadAllLines(record)[1] : null;
        }

        [Fact]
        public void LicenceCheckIsRefusedByTheLicenceProgram()
        {
            // With the stub licence program present, the check is expected to report exit code 1;
            // without it, as in the -1 test, no program runs.
            File.Copy(Path.Combine(stubs, "MCLicence.exe"), Path.Combine(app, "MCLicence.exe"));
            string result = Execute(Variables() + ",NEWLICENCECODE,ABC-123", "Run MCBRIDGELICENCECHECK");

            Assert.EndsWith(",MCBRIDGELICENCECHECKEXITCODE,1,MCBRIDGELICENCECHECK,\"Check Failed\",MYCOURTSSUPPORTVALID,False," +
                "MYCOURTSOLDLICENCEDETECTED,False,SUPPORTVERSIONMATCHES,False,MCINSTALLEDDATE,\"\"", result);
        }

        [Fact]
        public void LicenceCheckDetectsTheKeptLicence()
        {
            File.Copy(Path.Combine(stubs, "MCLicence.exe"), Path.Combine(app, "MCLicence.exe"));
            string licence = Path.Combine(data, "Licence.lic");
            File.WriteAllText(licence, "OLD-LICENCE");
            string result = Execute(Variables(), "Run MCBRIDGELICENCECHECK");

            Assert.Contains(",MCBRIDGELICENCECHECK,\"Check Failed\",", result);
            // An existing Licence.lic in the data directory counts as an old licence, and its
            // last-write time, as a long date, becomes MCINSTALLEDDATE.
            Assert.EndsWith(",MYCOURTSOLDLICENCEDETECTED,True,SUPPORTVERSIONMATCHES,False,MCINSTALLEDDATE,\"" +
                File.GetLastWriteTime(licence).ToLongDateString() + "\"", result);
        }

        [Fact]
        public void LicenceCheckWithoutTheLicenceProgramGivesMinusOne()
        {
            string result = Execute(Variables(), "Run MCBRIDGELICENCECHECK");

            Assert.Contains(",MCBRIDGELICENCECHECKEXITCODE,-1,MCBRIDGELICENCECHECK,\"Check Failed\",MYCOURTSSUPPORTVALID,False,", result);
        }

        [Fact]
        public void SetPermissionsMakesTheTreeWritable()
        {
            Directory.CreateDirectory(Path.Combine(app, "Website"));
            Assert.EndsWith(",SETPERMISSIONS,True", Execute(Variables(), "Run SETPERMISSIONS"));

            // find prints every entry under app that is not world-writable, so empty output means
            // every file and folder got o+w.
            Process find = Process.Start(new ProcessStartInfo("find", "\"" + app + "\" ! -perm -o+w")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            Assert.Equal("", find.StandardOutput.ReadToEnd());

            Directory.Delete(app, true);
            // Once the tree is gone the same state reports False.
            Assert.EndsWith(",SETPERMISSIONS,False", Execute(Variables(), "Run SETPERMISSIONS"));
        }

        [Theory]
        [InlineData("SERVER", "RUNNING")]
        [InlineData("CLIENT", null)]
        public void InstallServicesByRole(string role, string mcService)
        {
            Assert.EndsWith(",INSTALLSERVICES,\"True\"", Execute(Variables(role), "Run INSTALLSERVICES"));
            Assert.Equal("RUNNING", ServiceState("SIRouter"));
            Assert.Equal(mcService, ServiceState("MCService"));
        }

        [Fact]
        public void InstallServicesFailsWhenSIRouterDoesNotStart()
        {
            File.Delete(Path.Combine(app, "SIRouter.exe"));
            Assert.EndsWith(",INSTALLSERVICES,\"False\"", Execute(Variables(), "Run INSTALLSERVICES"));
            // The failure of SIRouter does not stop MCService from being installed and started.
            Assert.Equal("RUNNING", ServiceState("MCService"));
        }

        [Fact]
        public void SecondInstallStartsTheRunningServices()
        {
            Execute(Variables(), "Run INSTALLSERVICES");
            Assert.EndsWith(",INSTALLSERVICES,\"True\"", Execute(Variables(), "Run INSTALLSERVICES"));
            Assert.Equal("RUNNING", ServiceState("MCService"));
        }

        [Fact]
        public void UninstallServicesRemovesBoth()
        {
            Execute(Variables(), "Run INSTALLSERVICES");
            Assert.EndsWith(",UNINSTALLSERVICES,\"True\"", Execute(Variables(), "Run UNINSTALLSERVICES"));
            Assert.Null(ServiceState("SIRouter"));
            Assert.Null(ServiceState("MCService"));

            Execute(Variables(), "Run INSTALLSERVICES");
            File.Delete(Path.Combine(windows, "Services", "SIRouter"));
            // With the SIRouter record deleted, uninstall reports False.
            Assert.EndsWith(",UNINSTALLSERVICES,\"False\"", Execute(Variables(), "Run UNINSTALLSERVICES"));
        }

        [Fact]
        public void SetupWebSiteRecordsTheSiteAndReplacesIt()
        {
            Execute(Variables(), "Run SETUPWEBSITE");
            Assert.EndsWith(",SETUPWEBSITE,True", Execute(Variables(), "Run SETUPWEBSITE"));
            // The second run must replace the existing site, leaving one record: the Website
            // folder path, then the binding.
            Assert.Equal(new[] { Path.Combine(app, "Website"), "http/*:80:" },
                File.ReadAllLines(Path.Combine(windows, "Sites", "MCWebsite")));
        }

        [Theory]
        [InlineData("FIRST,\"a,b\",{0},SECOND,\"c,d\"", "FIRST,\"a,b\",{0},SECOND,\"c,d\"")]
        [InlineData("FIRST,1,{0},FIRST,2,SECOND,3", "FIRST,1,{0},SECOND,3")]
        [InlineData("FIRST,1,{0},LAST", "FIRST,1,{0}")]
        public void OtherStateHandsTheVariablesBack(string variables, string expected)
        {
            string paths = string.Format("MYCOURTSAPPDIRECTORY,\"{0}\",MYCOURTSDATADIRECTORY,\"{1}\",ISWIN64BIT,False", app, data);

            // An unknown quoted state changes nothing and returns the parsed variables, with
            // quoted values containing commas kept whole.
            Assert.Equal(string.Format(expected, paths), Execute(string.Format(variables, paths), "Run \"OTHER\""));
        }
    }
}
