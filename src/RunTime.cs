/*
 * Runs one step of an installer bridge. It parses a comma-separated list of name and value pairs,
 * picks a step from the last word of the state text, runs that step, and writes the updated pairs
 * back out. RunTimeExecute is called twice. The first call, with firstIteration true, does all the
 * work and leaves the rebuilt list in the static VariablesNewValues. The second call only copies
 * that string into newVariables. Progress goes to an optional native callback as a position from 0
 * to 100 plus a message, and every call first reconfigures NLog to write to a log file under
 * C:\MyCourts.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;

using NLog;
using NLog.Targets;
using NLog.Config;


namespace PELSATOR
{
    /// <summary>
    /// The logger is static and each call reconfigures it. VariablesNewValues is static too, so the
    /// result of a first-iteration call is visible to a later second-iteration call even through a
    /// different RunTime instance.
    /// </summary>
    [Guid("9F553A3A-89EC-4BA1-9853-A1AC364584F1")]
    [ComVisible(true)]
    public class RunTime
    {
        #region Properties
        /// <summary>
        /// Log
        /// </summary>
        private static Logger logger { get; set; }
        /// <summary>
        /// Config Type
        /// </summary>
        private Config.ConfigTypes configType { get; set; }

        /// <summary>
        /// RunTime Variable Data 
        /// </summary>
        public static string VariablesNewValues { get; set; }

        #endregion Properties

        /// <summary>
        /// Returns the length of the rebuilt variable string on a first iteration and 0 on a
        /// second. returnVal is set to 0 only in the first case, and newVariables is written only
        /// in the second.
        /// </summary>
        public int RunTimeExecute(
           int window,
           string variables,
           string state,
           int callback,
           ref int returnVal,
           ref string newVariables,
           bool firstIteration
           )
        {
            // Stays null when callback is 0 or the pointer cannot be turned into a delegate, which
            // is why every progress report below checks it first.
            RunTimeCallback callbackMethod = null;
            

            #region Check logging folder and initialization            
            ////Check if My Courts program data folder exists
            if (!Directory.Exists(@"C:\MyCourts"))
            {
                // The folder must exist before logging starts because the fallback error write in
                // startLogging appends directly to a file inside it.
                Directory.CreateDirectory(@"C:\MyCourts");
            }

            var logDataFolder = @"C:\MyCourts";
            // Runs on every call and replaces the whole NLog configuration each time, so the
            // second iteration logs to the same file as the first.
            startLogging(logDataFolder);

            logger.Info("Variables =[{0}]", variables);
            logger.Info("State = [{0}]", state);
            logger.Info("callback = [{0}]", callback);

            
            // A zero callback means no progress reporting; any other value is treated as the
            // address of a native function matching RunTimeCallback.
            if (callback != 0)
            {
                try
                {
                    IntPtr cb = new IntPtr(callback);
                    // Wraps the native function in a managed delegate, so each later
                    // callbackMethod(position, text) call marshals the string and invokes it. A
                    // failure here is only logged and leaves callbackMethod null.
                    callbackMethod = (RunTimeCallback)Marshal.GetDelegateForFunctionPointer(
                    cb, typeof(RunTimeCallback));
                }
                catch (Exception ex)
                {
                    logger.Error(ex,"Unable to set callbackMethod");
                }
            }

            #endregion Check logging folder and initialization

            #region First Iteration
            ////First Iteration
            if (firstIteration)
            {
                logger.Info("");
                logger.Info(">>>>>> First time iteration... <<<<<<");

                // This report is guarded, so an exception thrown by the callback here is logged
                // and the step carries on.
                try
                {
                    if (callbackMethod != null)
                    {
                        callbackMethod(0, "MyCourts installation ...");
                    }
                    
                }
                catch (Exception excp)
                {
                    logger.Error(excp, "Unable to perform callback.");
                }

                //Fix variables containing a comma so they do not get parsed as a delimiter
                char[] varChars = variables.ToCharArray();
                // The flag starts true and flips at every double quote, so commas are masked with
                // '*' only while it is false: from the first quote to the second, from the third
                // to the fourth, and so on. For A,"x,y",B the result is A,"x*y",B, which keeps the
                // quoted comma out of the split below.
                bool inQuotes = true;

                for (int i = 0; i < varChars.Length; i++)
                {
                    if (varChars[i].ToString() == "\"")
                    {
                        inQuotes = !inQuotes;
                    }
                    if (inQuotes != true)
                    {
                        if (varChars[i].ToString() == ",")
                        {
                            varChars[i] = '*';
                        }
                    }

                }
                string maskedVariables = new string(varChars);


                //Extract the variables
                Dictionary<string, string> myVars = new Dictionary<string, string>();
                try
                {
                    // Splitting the masked text gives names at even indexes and their values at
                    // the following odd indexes. Values keep their surrounding quotes, and the '*'
                    // marks are turned back into commas when each value is stored.
                    string[] variablesList = maskedVariables.Split(',');

                    string passedVar = variables.Substring(0, variables.IndexOf(','));

                    // Odd indexes are skipped because each name at an even index reads its own
                    // value at i + 1. Any exception from a malformed list is caught below and
                    // leaves the pairs read so far in myVars.
                    for (int i = 0; i < variablesList.Length; i++)
                    {
                        // The first pair is added without the duplicate check. A repeated first
                        // name is therefore not logged as a duplicate like later ones are.
                        if (i == 0)
                        {
                            //This is a special case we will just grab both varables for the fist pair
                            myVars.Add(variablesList[i], variablesList[i + 1].Replace("*", ","));
                        }
                        else if (i % 2 == 0)
                        {
                            if (i < variablesList.Length)
                            {
                                // When a name repeats, the first value wins and later ones are
                                // only logged.
                                if (myVars.ContainsKey(variablesList[i]) != true)
                                {
                                    string var = variablesList[i + 1].Replace("*", ",");
                                    myVars.Add(variablesList[i], var);
                                }
                                else
                                {
                                    logger.Info("A duplicate 'currentVariable' exists [{0}]", variablesList[i]);
                                }
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    // Extraction stops at the first error, but the run continues with whatever
                    // pairs were added before it.
                    logger.Error(ex, "Unable to extract variables");
                }

                //passedVariable Name
                string passedVariableName = state.Trim().Split(' ').LastOrDefault().Trim(new Char[] { '"' }).Trim();

                //passed variable Value
                string passedVariableValue = string.Empty;
                // Lookups use upper case, so the incoming variable names must already be upper
                // case to match. When the name is missing, passedVariableValue is null.
                myVars.TryGetValue(passedVariableName.ToUpper(), out passedVariableValue);

                logger.Info("Passed Variable Name = [{0}]", passedVariableName);
                logger.Info("Passed Variable Value = [{0}]", passedVariableValue);
               
                
                // Upper-casing lets the switch below match its upper-case labels however the step
                // name was written in state.
                passedVariableName = passedVariableName.ToUpper();

                ////Set Application Directory                
                string appDirectory = "";
                myVars.TryGetValue("MYCOURTSAPPDIRECTORY", out appDirectory);
                // Quotes are stripped because values keep the quotes they had in the input list,
                // and the directory is passed on as a plain path.
                appDirectory = appDirectory.Replace("\"", "");

                logger.Info("AppDirectory = [{0}]", appDirectory);

                ////Set Data Directory                
                string dataDirectory = "";
                myVars.TryGetValue("MYCOURTSDATADIRECTORY", out dataDirectory);
                dataDirectory = dataDirectory.Replace("\"", "");

                logger.Info("DataDirectory = [{0}]", dataDirectory);


                //Is 64 bit
                bool isWin64bit = true;
                string win64bit = "";
                myVars.TryGetValue("ISWIN64BIT", out win64bit);
                // Any value other than TRUE, compared case-insensitively, turns the flag off; for
                // example "yes" gives false.
                if (win64bit.ToUpper() != "TRUE") isWin64bit = false;

                logger.Info("isWin64bit = [{0}]", isWin64bit);




                //Product Version
                string productVersion = "";
                myVars.TryGetValue("VERSION", out productVersion);

                logger.Info("Version being installed = [{0}]", productVersion);

                //NewLicenceCode
                string newLicence = "";
                myVars.TryGetValue("NEWLICENCECODE", out newLicence);

                logger.Info("NewLicenceCode = [{0}]", newLicence);
                ////Select the proper method base on the variable name.

                switch (passedVariableName)
                {
                    #region MCBridgeLicenceCheck
                    // Each case writes its results back into myVars under fixed upper-case names,
                    // so they travel out in the rebuilt list. A step name matching no case changes
                    // nothing, and the input pairs are returned as read.
                    case "MCBRIDGELICENCECHECK":
                        if (callbackMethod != null)
                        {
                            callbackMethod(25, "Preparing to install MyCourts ...");
                        }

                        logger.Info("###### Checking licence ... ######");
                        
                        try
                        {
                            // LicenceCheck's results are read from its properties right after
                            // construction, before it is disposed at the end of the using block.
                            using (LicenceCheck myLicenceCheck = new LicenceCheck(
                                productVersion, true, appDirectory, dataDirectory, logger, newLicence))
                            {
                                // The exit code is stored as a bare number, while the overall
                                // result is wrapped in double quotes like values arriving in the
                                // input list. Only exit code 0 counts as Success.
                                myVars["MCBRIDGELICENCECHECKEXITCODE"] = myLicenceCheck.
                                    MCBRIDGELicenceCheckExitCode.ToString();

                                if (myLicenceCheck.MCBRIDGELicenceCheckExitCode == 0)
                                {
                                    myVars["MCBRIDGELICENCECHECK"] = "\"Success\"";
                                }
                                else
                                {
                                    myVars["MCBRIDGELICENCECHECK"] = "\"Check Failed\"";
                                }

                                // These values are stored with ToString and no surrounding quotes,
                                // unlike the installed date below.
                                myVars["MYCOURTSSUPPORTVALID"] =
                                    myLicenceCheck.MCSupportvalid.ToString();
                                myVars["MYCOURTSOLDLICENCEDETECTED"] =
                                    myLicenceCheck.MCOldLicenceDetected.ToString();
                                myVars["SUPPORTVERSIONMATCHES"] =
                                    myLicenceCheck.SupportVersionsMatches.ToString();

                                myVars["MCINSTALLEDDATE"] = string.Format("\"{0}\"",
                                    myLicenceCheck.MCInstalledDate);
                            }
                        }
                        catch (Exception excp)
                        {
                            // A failure in the check is logged, and any result name not yet set
                            // stays missing from myVars, so it is absent from the rebuilt list
                            // unless the input already had it.
                            logger.Error(excp, "Unable to perform LicenceCheck");
                        }
                        if (callbackMethod != null)
                        {
                            callbackMethod(75, "Preparing to install MyCourts ...");
                        }
                        break;

                    #endregion MCBridgeLicenceCheck
                    #region Setting Permissions

                    case "SETPERMISSIONS":
                        logger.Info("##### Setting permissions ... ######");
                        // This step has no try block, so an exception from SetPermissions leaves
                        // RunTimeExecute before the new variable list is built.
                        using (SetPermissions setPermissions = new SetPermissions(appDirectory,                             
                            isWin64bit, logger))
                        {
                            myVars["SETPERMISSIONS"] = setPermissions.Success.ToString();
                        }
                        break;

                    #endregion Setting Permissions
                    #region Install Services

                    case "INSTALLSERVICES":
                        //Install service if it's already there just start it
                        logger.Info("##### Install Services ...######");

                        //Get computer role
                        string role = "";
                        myVars.TryGetValue("MCCOMPUTERROLE", out role);
                        // STANDALONE and SERVER, in any letter case, map to their config types;
                        // every other role, including an empty one, stays NoType.
                        configType = Config.ConfigTypes.NoType;
                        if (role.ToUpper() == "STANDALONE")
                        {
                            configType = Config.ConfigTypes.Standalone;
                        }
                        if (role.ToUpper() == "SERVER")
                        {
                            configType = Config.ConfigTypes.Server;
                        }

                        // With NoType only the SI Router runs, so its result alone becomes the
                        // step result.
                        bool isSuccess = false;

                        #region SIRouter
                        logger.Info("###### Install SI Router. ######");
                        using (InstallSIRouter siRouter =
                                new InstallSIRouter(logger, appDirectory, dataDirectory,configType,
                                    Config.InstallationType.Installation))
                        {
                            isSuccess = siRouter.Success;
                        }

                        #endregion SIRouter
                        #region MCService
                        //If the role is client it will not need the MCService Installed
                        if (configType != Config.ConfigTypes.NoType)
                        {
                            if (callbackMethod != null)
                            {
                                callbackMethod(75, "Installing MCService...");
                            }

                            logger.Info("###### Install MCService. ######");
                            using (InstallMCService mcService =
                                new InstallMCService(logger, appDirectory,dataDirectory, configType,
                                    Config.InstallationType.Installation))
                            {
                                // Both services must succeed for the step to succeed.
                                isSuccess &= mcService.Success;
                            }
                        }
                        #endregion MCService

                        // Stored as a quoted "True" or "False" to match the quoted form of other
                        // values in the list.
                        myVars["INSTALLSERVICES"] = string.Format("\"{0}\"", isSuccess);
                        break;
                    #endregion Install Services

                    // role and isSuccess were declared in the INSTALLSERVICES section. C# switch
                    // sections share one scope, and here role is assigned by the out argument and
                    // isSuccess by the SI Router result before either is read.
                    case "UNINSTALLSERVICES":
                        #region UninstallServices
                        logger.Info("###### Un-Install Services ... ######");

                        //Get computer role
                        myVars.TryGetValue("MCCOMPUTERROLE", out role);
                        configType = Config.ConfigTypes.NoType;
                        if (role.ToUpper() == "STANDALONE")
                        {
                            configType = Config.ConfigTypes.Standalone;
                        }
                        if (role.ToUpper() == "SERVER")
                        {
                            configType = Config.ConfigTypes.Server;
                        }

                        logger.Info(">>>>UnInstall SI Router.");
                        using (InstallSIRouter siRouter = 
                            new InstallSIRouter(logger, 
                            appDirectory, dataDirectory, 
                            configType, Config.InstallationType.UnInstall))
                        {
                            isSuccess = siRouter.Success;

                            if (isSuccess)
                            {
                                logger.Info("Un-Installed SI Router");
                            }
                            else
                            {
                                logger.Error("Un-Install SI Router failed");
                            }
                        }

                        if (callbackMethod != null)
                        {
                            callbackMethod(50, "Un-Installing MCService...");
                        }

                        logger.Info(">>>>UnInstall MCService.");
                        // Unlike installation, the MCService uninstall runs for every role,
                        // including NoType.
                        using (InstallMCService mcService = 
                            new InstallMCService(logger,
                            appDirectory, dataDirectory, configType, Config.InstallationType.UnInstall))
                        {
                            // Both uninstalls must succeed for the step to succeed.
                            isSuccess &= mcService.Success;

                            if (mcService.Success)
                            {
                                logger.Info("Un-Installed MCService");
                            }
                            else
                            {
                                logger.Error("Un-Install MCService failed");
                            }
                        }

                        myVars["UNINSTALLSERVICES"] = string.Format("\"{0}\"", isSuccess);    

                        #endregion UninstallServices
                        break;

                    #region SetupWebsite
                    case "SETUPWEBSITE":
                        logger.Info("##### Setting up Website ... ######");
                        using (SetupWebSite setupWebsite = 
                            new SetupWebSite(appDirectory, dataDirectory,isWin64bit, logger))
                        {
                            // Stored with plain ToString, without the quotes used for the service
                            // steps.
                            myVars["SETUPWEBSITE"] = setupWebsite.Success.ToString();
                        }
                        break;
                    #endregion SetupWebsite

                    default:
                        break;
                }



                // newState is rebuilt in the same name,value,name,value layout as the input, in
                // the dictionary's enumeration order. For pairs A="1" and B="x,y" it becomes
                // A,"1",B,"x,y"; an empty myVars leaves it empty.
                string newState = "";
                string myNewVar = "";

                int loopCnt = 0;

                //Build a NewVariables param for bridge to use during and 2nd time iteration.
                foreach (KeyValuePair<string, string> entry in myVars)
                {
                    myNewVar = string.Format("{0},{1}", entry.Key, entry.Value);

                    if (loopCnt == 0)
                    {
                        newState = myNewVar;
                    }
                    else
                    {
                        newState = string.Format("{0},{1}", newState, myNewVar);
                    }

                    loopCnt++;
                }

                if (callbackMethod != null)
                {
                    callbackMethod(85, "Almost done ...");
                }


                //RunTime globals
                logger.Info("New Values = [{0}]", newState);
                // Kept in the static property because the caller collects it only on the next
                // call, when firstIteration is false.
                VariablesNewValues = newState;
               
                if (callbackMethod != null)
                {
                    callbackMethod(100, "All Done");
                }

              


                returnVal = 0;
                // Returns the character count of the new list, for example 13 for A,"1",B,"x,y".
                return VariablesNewValues.Length;
            }
            #endregion First Iteration

            #region Second Iteration
            else
            {
                // The second call does no work of its own. It hands back the string saved by the
                // last first-iteration call in this process, which is null if no such call
                // happened.
                if (callbackMethod != null)
                {
                    callbackMethod(100, "All Done");
                }

                logger.Info("");
                logger.Info(">>>>>> Second iteration. <<<<<<");
                logger.Info("-------------------------------");
                logger.Info("");


                //Pass the NewVariables globals in to use them for second runthough.
                newVariables = VariablesNewValues;
                return 0;
            }
            #endregion Second Iteration
        }

        #region Logging
        /// <summary>
        /// Builds a new NLog configuration with one file target for all levels, pointing at
        /// IAMyCourts.log in dataFolder, and swaps it in globally. KeepFileOpen false makes each
        /// write open and close the file.
        /// </summary>
        private bool startLogging(string DataFolder)
        {
            bool success = false;
            string dataFolder = DataFolder;

            // A null or empty folder falls back to the same folder RunTimeExecute passes.
            if (string.IsNullOrEmpty(dataFolder))
            {
                //Default to Hardcoded data folder
                dataFolder = @"C:\MyCourts";
            }

            try
            {
                var config = new LoggingConfiguration();
                var fileTarget = new FileTarget();
                fileTarget.Name = "fileTarget";
                fileTarget.Layout = @"${longdate} ${machineName} ${callsite} ${message} ${exception:format=tostring}";
                fileTarget.FileName = System.IO.Path.Combine(dataFolder, "IAMyCourts.log");
                fileTarget.KeepFileOpen = false;

                config.AddTarget(fileTarget);
                config.AddRuleForAllLevels(fileTarget);

                NLog.LogManager.Configuration = config;

                logger = LogManager.GetCurrentClassLogger();

                // Fatal is used for the banner lines; since the rule covers all levels, any level
                // would reach the file.
                logger.Fatal("");
                logger.Fatal(">>>>>>>>>>>>>>>>>>>>> MCBridge <<<<<<<<<<<<<<<<");
                success = true;
            }
            catch (Exception ex)
            {
                StringBuilder msg = new StringBuilder();
                msg.AppendLine("Unable to start MCBridge Logging.");
                msg.AppendLine(ex.Message);

                // If configuration fails, the error text is appended straight to the same log file
                // and the method returns false.
                File.AppendAllText(Path.Combine(dataFolder, "IAMyCourts.log"), msg.ToString());
            }
            return success;
        }
        #endregion Logging

    }
}
