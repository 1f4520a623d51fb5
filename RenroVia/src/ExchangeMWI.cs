using System;
using System.Text;
using System.Diagnostics;
using System.ServiceProcess;
using System.Windows.Forms;
using System.ComponentModel;
using System.DirectoryServices;
using System.Timers;
using System.Xml;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using AdsLib;

namespace RenroVia
{
    public class ExchangeMWI : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// DEMO caps the directory search at five results and logs the user list after every poll.
        /// </summary>
        private bool DEMO = true;
        private System.Threading.Timer GetUMUsersTimer;       //Timer for getting UM users
        private System.Threading.Timer CheckUMUserForVoiceMailTimer; //Timer for checking if UM users have new voice messages or not
        private System.Threading.TimerCallback GetUMUsersTCB;
        private System.Threading.TimerCallback CheckUMUsersForVoiceMailTCB;
        private Prefs prefs = new Prefs();           //Program preferences from prefs.xml
        private volatile UMUsers umUsers = new UMUsers();    //holds a list of all UM users
        private bool bClientAccessServerDown = false;        //checks if client access server is avalible or not
        private Object lockThis = new Object();
        private bool bCheckForUMuserIsRunning = false;       //checks if GetUMUsers() is currently running
        private int intCheckUMUsers4VmThreads = 0;           //keeps track of how many CheckUMUserForVM threads are running
        /// <summary>
        /// CalcMAXThreads treats 20 as a marker and replaces it with the user count.
        /// </summary>
        private int MAXCheckUMUsers4VMThreads = 20;          //holds MAX number a CheckUMUserForVM threads allowed running at one time
        private int intLastSipPriorityUsed;                  // this value is used to determine what::: sip server to use next
        private PluginsArrayList Plugins = new PluginsArrayList();           // holds all the plugins;
        /// <summary>
        /// Flipped on every scan tick to alternate the scan direction.
        /// </summary>
        private bool isForwardLoop = true;
        private AdsLib.ADSLibLite adsLib = new ADSLibLite();

        private System.Diagnostics.EventLog eventLog1;
        private System.IO.FileSystemWatcher PrefFileSystemWatcher1;
        private System.ComponentModel.IContainer components = null;

        public ExchangeMWI()
        {
            InitializeComponent();
            // The watcher looks for prefs.xml in the service's start-up folder, the same folder
            // used for plugins and the helper executables.
            PrefFileSystemWatcher1.Path = Application.StartupPath;
        }

        /// <summary>
        ///  called when the service is starting
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            /////Run all this code when the service starts///////////////////////

            bool loadPrefSuccessful;

            loadPrefSuccessful = Prefs.LoadPrefs(out prefs);

            // When LoadPrefs fails, defaults are written and the service stops either way, so it
            // only runs once settings exist.
            if (!loadPrefSuccessful)
            {
                //prefs.xml doesnt exist, create one
                prefs = new Prefs();
                loadPrefSuccessful = prefs.SavePrefs();

                if (!loadPrefSuccessful)
                {
                    //if we can not create Pref.xml then log an error, stop the service and exit
                    eventLog1.WriteEntry("Error creating preferences", EventLogEntryType.Error, 100);
                }
                else
                {
                    //if we created Prefs.xml the send an advisory message, stop the service and exit
                    eventLog1.WriteEntry("The service was stopped because no setting where found.", EventLogEntryType.Error, 101);
                }
                this.Stop();
                // Returning here leaves both timers uncreated.
                return;
            }

            //Set variable intLastSipPriorityUsed to the priority value of the highest priority sip server)
            intLastSipPriorityUsed = prefs.sipServers.GetHighestPriorityServer().Priority;

            //Set MAXCheckUMUsers4VMThreads with value from preferences, 
            //if value is 20 set to number of UM users in CalcMAXThreads()
            MAXCheckUMUsers4VMThreads = prefs.MAXCheckUMUsers4VMThreads;

            //load the plugins, located <ServiceInstallDir>\Plugins
            LoadPlugins();

            //Alert plugins on serivce starting
            CallPluginOnStart(args);

            //initalize timer objs and start timers
            GetUMUsersTCB = new System.Threading.TimerCallback(this.GetUMUsers);
            // Due time 0 runs the first directory poll at once. The period is prefs.AdsPollTime
            // minutes in milliseconds, e.g. 5 gives 300000. AdsPollTime must stay at or below
            // 35791 for the product to fit in an int. A value of 0 gives a period of 0, which
            // makes the timer fire only once.
            this.GetUMUsersTimer = new System.Threading.Timer(GetUMUsersTCB, null, 0, this.CalcAdsPollTime());

            //setup CheckUMUsers4VM to run every 1000ms via a timer control
            this.CheckUMUsersForVoiceMailTCB = new System.Threading.TimerCallback(this.CheckUMUsers4VM);
            // Checks start at once and repeat every 1000 ms until the first Client Access failure.
            // After that, CheckUMUserForVoiceMail switches the period between 300000 ms and 10000
            // ms.
            this.CheckUMUserForVoiceMailTimer = new System.Threading.Timer(CheckUMUsersForVoiceMailTCB, null, 0, 1000);
        }

        /// <summary>
        /// called when the service is stopping
        /// </summary>
        protected override void OnStop()
        {
            // Timers are disposed first so no new check starts while plugins stop and lamps are
            // turned off. Callbacks already running can still finish.
            GetUMUsersTimer.Dispose();
            CheckUMUserForVoiceMailTimer.Dispose();
            for (int i = 0; i < Plugins.Count; i++)
            {
                Plugins[i].Stopping();
            }

            if (prefs != null)
            {
                if (prefs.TurnLampOffOnShutdown)
                {
                    // SetAllLampsOff sends off to every known user regardless of the recorded lamp
                    // state.
                    this.SetAllLampsOff();
                }
            }
        }

        /// <summary>
        /// Converts minutes to miliscound
        /// </summary>
        /// <returns>Converted minutes to miliscound</returns>
        private int CalcAdsPollTime()
        {
            //covert time in preferences from minutes to miliseconds
            if(prefs.AdsPollTime == 1)
                return 60000;
            else
                return prefs.AdsPollTime * 60000;
        }

        /// <summary>
        /// Checks if a UMUser has new voice mail
        /// </summary>
        /// <param name="u">A UMUser object</param>
        private void CheckUMUserForVoiceMail(UMUser u)
        {
            // Marks the user busy for the whole check; the scan loops clear the flag after this
            // returns.
            u.IsProcessingUser = true;

            ExchangeWebServices.ExchangeServiceBinding esb = new ExchangeWebServices.ExchangeServiceBinding();
            string httpOrhttps = "http://";

            try
            {
                //create User credentials
                NetworkCredential nc = new
                NetworkCredential(prefs.User, prefs.Password, prefs.Domain);
                esb.AllowAutoRedirect = true;

                //is https needed
                if (prefs.Secure) { httpOrhttps = "https://"; }

                //setup URL
                esb.Url = httpOrhttps + prefs.ExchangeServer + "/ews/exchange.asmx";
                esb.Credentials = nc;
                esb.ExchangeImpersonation = new ExchangeWebServices.ExchangeImpersonationType();

                //estabilsh a connection with Exchange Server
                esb.ExchangeImpersonation.ConnectingSID = new ExchangeWebServices.ConnectingSIDType();
                esb.ExchangeImpersonation.ConnectingSID.PrimarySmtpAddress = u.EMail;

                //Create FindItem request
                ExchangeWebServices.FindItemType request = new ExchangeWebServices.FindItemType();
                // Default behavior is to only search files. Deep traveral also searches subfolders.
                request.Traversal = ExchangeWebServices.ItemQueryTraversalType.Shallow;

                // Request properties defined in the folders. Default returns only itemId and changeKey
                request.ItemShape = new ExchangeWebServices.ItemResponseShapeType();
                request.ItemShape.BaseShape = ExchangeWebServices.DefaultShapeNamesType.AllProperties;

                // Define the properties returned in the FindItem response
                ExchangeWebServices.PathToExtendedFieldType voiceMsgBytes = new ExchangeWebServices.PathToExtendedFieldType();

                // Define outlook Voice Message
                voiceMsgBytes.PropertyTag = "0x0FFF";
                voiceMsgBytes.PropertyType = ExchangeWebServices.MapiPropertyTypeType.Binary;

                // The value of this extended property comes back on each item and is kept as the
                // second element of that item's VoiceMessageIDs entry.
                request.ItemShape.AdditionalProperties = new ExchangeWebServices.BasePathToElementType[] { voiceMsgBytes }; // append the path to the AdditionalProperties array


                // We only want to search in our Voicemail Folder in the user inbox
                request.ParentFolderIds = new ExchangeWebServices.DistinguishedFolderIdType[1];
                request.ParentFolderIds[0] = new ExchangeWebServices.DistinguishedFolderIdType();
                request.ParentFolderIds[0].Id = ExchangeWebServices.DistinguishedFolderIdNameType.voicemail; // specify which folder to search

                // Build the restriction
                ExchangeWebServices.RestrictionType restriction = new ExchangeWebServices.RestrictionType();
                ExchangeWebServices.IsEqualToType isEqualRestriction = new ExchangeWebServices.IsEqualToType();

                ExchangeWebServices.PathToUnindexedFieldType readStatus = new ExchangeWebServices.PathToUnindexedFieldType();
                readStatus.FieldURI = ExchangeWebServices.UnindexedFieldURIType.messageIsRead;

                ExchangeWebServices.FieldURIOrConstantType compareValue = new ExchangeWebServices.FieldURIOrConstantType();
                ExchangeWebServices.ConstantValueType unreadConstant = new ExchangeWebServices.ConstantValueType();
                unreadConstant.Value = "0"; // message IsRead is false

                compareValue.Item = unreadConstant;
                isEqualRestriction.Item = readStatus;
                isEqualRestriction.FieldURIOrConstant = compareValue; // where messageIsRead = false

                restriction.Item = isEqualRestriction;
                request.Restriction = restriction;

                // add the FindItemRequest
                ExchangeWebServices.FindItemResponseType response = esb.FindItem(request);
                // The request names one parent folder, so the first response message is the one
                // for that folder.
                ExchangeWebServices.FindItemResponseMessageType responseMessage = (ExchangeWebServices.FindItemResponseMessageType)response.ResponseMessages.Items[0];

                //if the “ErrorFolderNotFound” response code is returned
                //it is likly the user does not have a mailbox on the exchange server we are trying to connect to.
                if (responseMessage.ResponseCode == ExchangeWebServices.ResponseCodeType.ErrorFolderNotFound)
                {
                    //search inbox for for voicemail
                    request.ParentFolderIds[0].Id = ExchangeWebServices.DistinguishedFolderIdNameType.inbox;
                    // The same request is sent again with only the folder changed, so the unread
                    // filter and the extra property stay in place.
                    response = esb.FindItem(request);
                    responseMessage = (ExchangeWebServices.FindItemResponseMessageType)response.ResponseMessages.Items[0];
                }

                // enumerate the search results
                if (responseMessage.RootFolder != null)
                {
                    bool needToSetLampOn = false;          //is the mwi lamp currentlyOff, if true turn on 
                    int intUnreadVM = 0;                   //number of unread voice messages
                    ExchangeWebServices.ArrayOfRealItemsType rootFolderItems = (ExchangeWebServices.ArrayOfRealItemsType)responseMessage.RootFolder.Item;
                    ExchangeWebServices.ItemType[] items = rootFolderItems.Items;
                    UMUser umUser;

                    //enumerate items
                    if (items != null)
                    {
                        // The id list is rebuilt from the current search results on each check
                        // rather than appended to.
                        u.VoiceMessageIDs.Clear();
                        // Only items of the two voicemail message classes are counted; other
                        // unread items in the folder are ignored.
                        foreach (ExchangeWebServices.ItemType item in items)
                        {
                            //voice message found
                            if (item.ItemClass == "IPM.Note.Microsoft.Voicemail.UM" || item.ItemClass == "IPM.Note.Microsoft.Voicemail.UM.CA")
                            {
                                intUnreadVM += 1;
                                if (needToSetLampOn == false) { needToSetLampOn = true; }

                                //add voice message ids to the UMuser object
                                //this will lettup when playing the message later on
                                if (item.ExtendedProperty != null)
                                {
                                    if (item.ExtendedProperty.Length > 0)
                                    {
                                        // Each entry pairs the item id with the requested binary
                                        // property. An item is only added when it returned that
                                        // property, but it is counted either way.
                                        string[] id = { item.ItemId.Id, (string)item.ExtendedProperty[0].Item };
                                        u.VoiceMessageIDs.Add(id);
                                    }
                                }
                            }
                        }

                        items = null;
                        request = null;
                        restriction = null;
                        isEqualRestriction = null;
                        readStatus = null;
                        compareValue = null;
                        unreadConstant = null;
                        responseMessage = null;
                        rootFolderItems = null;

                        esb.Dispose();
                    }

                    //get current in memory records of this UMUser
                    if (umUsers.GetUMUser(u.AdsPath, out umUser))
                    {
                        umUser.UnreadVM = intUnreadVM.ToString();
                        umUser.VoiceMessageIDs = u.VoiceMessageIDs;      //store newly created vm id's
                    }

                    // LampOn is read and written on the record found in umUsers by AdsPath, so the
                    // lamp state carries over between checks.
                    if (umUser != null)
                    {
                        //determine if the extension needs a MWI ON command
                        //otherwise need to MWI OFF command
                        if (needToSetLampOn && umUser.LampOn == false)
                        {
                            //lamp is currently Off
                            //turn it On
                            SendNotifySipMessage(true, u);
                            umUser.LampOn = true;
                            CallPluginUMUserUpdate(umUser);
                        }

                        // UnreadVM was just written from intUnreadVM, so the lamp is only turned
                        // off when the search found no unread voice messages. A lamp turned on
                        // above is never turned off in the same call, because the count is then
                        // above zero.
                        if (umUser.LampOn && Convert.ToInt16(umUser.UnreadVM) == 0)
                        {
                            //no voice mail found but the MWI on lamp is lit
                            //turn it off
                            SendNotifySipMessage(false, u);
                            umUser.LampOn = false;
                            CallPluginUMUserUpdate(umUser);
                        }
                        //if lamp is already on, do nothing
                        //if no voice leave mwi off, do nothing
                    }

                    //the below says if the client access server was down,
                    //reset the timer CheckUMUserForVoiceMailTimer back to 10 seconds.
                    if (bClientAccessServerDown)
                    {
                        bClientAccessServerDown = false;
                        // Due time 0 starts the next scan right after recovery, then one every
                        // 10000 ms.
                        CheckUMUserForVoiceMailTimer.Change(0, 10000);
                        eventLog1.WriteEntry("Connection restored, setting thread CheckUMUserForVoiceMailTimer back to 10 seconds.", EventLogEntryType.Information, 252);
                    }
                }
            }
            //this catches web execptions
            //it is most likely the ClientAccessServer is down
            //we then set the timer back to 5 minutes. when the ClientAccessServer is
            //restore the below CheckUMUserForVoiceMailTimer.Change(0, 10000) sets the timer back to 10 seconds.
            catch (System.Net.WebException wex)
            {
                eventLog1.WriteEntry(wex.Message + ' ' + "Check the client access server and IIS running on " + prefs.ExchangeServer + ". Setting thread CheckUMUserForVoiceMailTimer from 10 seconds to 5 minutes. Once the connection is restored these warning will stop and the thread will be restored to check voicemail every 10 seconds.", EventLogEntryType.Warning, 250);
                bClientAccessServerDown = true;
                // Back off to one attempt every 5 minutes (300000 ms). While
                // bClientAccessServerDown is set, CheckUMUsers4VM only probes the first enabled
                // user.
                CheckUMUserForVoiceMailTimer.Change(300000, 300000);
            }
            catch (System.Exception ex)
            {
                if (prefs.ShowDebugErrors)
                {
                    eventLog1.WriteEntry("CheckUMUserForVoiceMail exception: " + ex.Message + " User Name: " + u.Name + " AdsPath: " + u.AdsPath + " E-Mail: " + u.EMail + "Default Extension: " + u.Numbers[0] + Environment.NewLine + "1) Check if the user account is disabled in Active Directory.", EventLogEntryType.Error, 251);
                }

                // Refreshing the account status from Active Directory lets the scan loops skip the
                // user once it is found disabled.
                IsUserEnabledInADS(u.AdsPath); //update user status in case of error
            }
            finally
            {
                esb = null;
            }
        }

        /// <summary>
        /// Cycles though umUsers and checks the count of new VM messages
        /// </summary>
        /// <param name="stateInfo"></param>
        private void CheckUMUsers4VM(object stateInfo)
        {
            // The counter is raised before the try and lowered in finally, so it counts live
            // callbacks even when one throws. The timer starts a new callback each period whether
            // or not the last one has finished.
            System.Threading.Interlocked.Increment(ref intCheckUMUsers4VmThreads);
            try
            {
                if (bClientAccessServerDown)
                {
                    //CheckUMUserForVoiceMailTimer interval has been set to 5 minute intervals
                    //only the first enabled user is checked to see if
                    //the ClientAccess server is back up and running
                    if (umUsers.Count > 0)
                    {
                        UMUser enabledUser = umUsers.GetFirstEnabledUser();
                        if (enabledUser != null)
                        {
                            CheckUMUserForVoiceMail(enabledUser);
                        }
                    }
                }
                else
                {
                    int x = 0;
                    // The scan direction alternates on each tick, so users near the end of the
                    // list are not always checked last when a pass is cut short.
                    if (!isForwardLoop)
                    {
                        // With no users this is -1 and the backward loop does not run.
                        x = umUsers.Count - 1;
                        isForwardLoop = true;

                        //we are doing a backward loop
                        for (int i = x; i >= 0; i--)
                        {
                            // The guards are read again before every user. A running directory
                            // poll, reaching MAXCheckUMUsers4VMThreads callbacks, or a Client
                            // Access outage seen during this pass makes the rest of the users wait
                            // for a later tick.
                            if (!bCheckForUMuserIsRunning && intCheckUMUsers4VmThreads != MAXCheckUMUsers4VMThreads && !bClientAccessServerDown)
                            {
                                // IsProcessingUser keeps overlapping timer callbacks from checking
                                // the same user at once. CheckUMUserForVoiceMail sets it, and the
                                // flag is cleared here after that call returns.
                                if (!umUsers[i].IsProcessingUser)
                                {
                                    if (umUsers[i].IsUserEnabled)
                                    {
                                        CheckUMUserForVoiceMail(umUsers[i]);
                                    }
                                    umUsers[i].IsProcessingUser = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        isForwardLoop = false;

                        //we are doing a forward loop
                        for (int i = x; i < umUsers.Count; i++)
                        {
                            if (!bCheckForUMuserIsRunning && intCheckUMUsers4VmThreads != MAXCheckUMUsers4VMThreads && !bClientAccessServerDown)
                            {
                                if (!umUsers[i].IsProcessingUser)
                                {
                                    if (umUsers[i].IsUserEnabled)
                                    {
                                        CheckUMUserForVoiceMail(umUsers[i]);
                                    }
                                    umUsers[i].IsProcessingUser = false;
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                if (prefs.ShowDebugErrors)
                {
                    eventLog1.WriteEntry(ex.Message, EventLogEntryType.Error, 300);
                }
            }
            finally
            {
                System.Threading.Interlocked.Decrement(ref intCheckUMUsers4VmThreads);

            }
        }

        /// <summary>
        /// Outdials a message for playback playback
        /// </summary>
        /// <param name="MsgID">The new voice message's ID</param>
        /// <param name="strDialNumber">The new voice message users DN</param>
        private void outDial(string MsgID, string strDialNumber)
        {
            try
            {
                //play the message on the specified number
                string httpOrhttps = "http://";
                System.Xml.XmlDocument postData = new System.Xml.XmlDocument();
                postData.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><PlayOnPhone xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><entryId>" + MsgID + "</entryId><DialString>" + strDialNumber + "</DialString></PlayOnPhone></soap:Body></soap:Envelope>");

                if (prefs.Secure) { httpOrhttps = "https://"; }

                NetworkCredential nc = new NetworkCredential(prefs.User, prefs.Password, prefs.Domain);
                WebRequest wrSoap = WebRequest.Create(httpOrhttps + prefs.ExchangeServer + "/UnifiedMessaging/service.asmx");
                wrSoap.Credentials = nc;
                wrSoap.Method = "POST";
                wrSoap.ContentType = "text/xml";

                byte[] soapBytes = System.Text.Encoding.UTF8.GetBytes(postData.InnerXml);
                // ContentLength is the UTF-8 byte count, which differs from the string length once
                // non-ASCII characters appear.
                wrSoap.ContentLength = soapBytes.Length;

                Stream newStream = wrSoap.GetRequestStream();
                newStream.Write(soapBytes, 0, soapBytes.Length);
                newStream.Close();

                // The response is closed unread; an error status surfaces as a WebException.
                WebResponse wrs = wrSoap.GetResponse();
                wrs.Close();

                soapBytes = null;
                postData = null;
                wrSoap = null;
                nc = null;

            }
            catch (WebException wex)
            {
                eventLog1.WriteEntry(wex.Message, EventLogEntryType.Warning, 600);
            }
        }

        /// <summary>
        /// check if user is in excluded users list in perferences
        /// </summary>
        /// <param name="UsersAdsPath">The AdsPath of the user to check</param>
        /// <returns>TRUE if user is found,otherwise FALSE</returns>
        private bool isUserExcluded(string UsersAdsPath)
        {
            // Excluded users are matched by exact, case-sensitive AdsPath.
            for (int i = 0; i < prefs.excludedUsers.Count; i++)
            {
                if (prefs.excludedUsers[i].AdsPath == UsersAdsPath)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks if an exiting reconrd exist in the current memory records.
        /// </summary>
        /// <param name="NewUmUser">UMUser object to check</param>
        private void AddUMUserCheckDups(UMUser NewUmUser)
        {
            // AdsPath is the identity of a user. A match refreshes only the numbers, e-mail, name
            // and enabled flag, leaving LampOn, UnreadVM and the message ids as they were.
            for (int i = 0; i < umUsers.Count; i++)
            {
                //look for a duplicate
                if (umUsers[i].AdsPath == NewUmUser.AdsPath)
                {
                    lock (lockThis)
                    {
                        //duplicate found, refresh the information
                        umUsers[i].Numbers = NewUmUser.Numbers;
                        umUsers[i].EMail = NewUmUser.EMail;
                        umUsers[i].Name = NewUmUser.Name;
                        umUsers[i].IsUserEnabled = NewUmUser.IsUserEnabled;
                    }

                    return;
                }
            }
            // Plugins hear of a user only on first discovery, before it joins the list; refreshing
            // an existing user raises no plugin call.
            CallPluginNewUMUserFound(NewUmUser);
            umUsers.Add(NewUmUser);
        }

        /// <summary>
        /// Calculates the number of threads to check VM.
        /// </summary>
        private void CalcMAXThreads()
        {
            // A preference of 20 is taken to mean one thread per user: with 35 users the limit
            // becomes 35, and with none it becomes 0. Any other value keeps the limit taken from
            // preferences at start.
            if (prefs.MAXCheckUMUsers4VMThreads == 20)
            {
                MAXCheckUMUsers4VMThreads = umUsers.Count;
                //when the preference holds the default of 20,
                //use the value from UMUsers count.
            }
        }

        /// <summary>
        /// Converts a LDAP ExtensionAttribute to a Sip address to be used
        /// for callback to lamp lighting SipNotify.exe
        /// </summary>
        /// <param name="EUMEntry">A LDAP Extension Attribute a.k.a. directory number</param>
        /// <returns>" "XYZ@myHostName.local"</returns>
        private string GetCleanNumber(string EUMEntry)
        {
            try
            {
                //strip off the unsignificant columns
                string[] EumAddress = EUMEntry.Split(';');
                // Example: "EUM:1234;phone-context=x" splits on ';' to "EUM:1234", then on ':' to
                // "1234". That becomes "1234@" plus the host name of the highest priority SIP
                // server. A number that already contains '@' is kept as is.
                string[] prefixAndNumber = EumAddress[0].Split(':');
                string number = prefixAndNumber[1];
                if (!number.Contains("@")) number = number + "@" + prefs.sipServers.GetHighestPriorityServer().HostName;
                return number;

            }
            catch (System.Exception ex)
            {
                if (prefs.ShowDebugErrors)
                {
                    eventLog1.WriteEntry(ex.Message, EventLogEntryType.Error, 325);
                }
                // Any parse failure, such as an entry without ':', yields an empty string instead
                // of an exception, so one bad entry does not drop the user.
                return "";
            }
        }

        /// <summary>
        /// Cycles though LDAP looking for UM users
        /// </summary>
        /// <param name="stateInfo"></param>
        private void GetUMUsers(object stateInfo)
        {
            bool UserIsUMUser = true;
            // While this flag is set, the scan loops in CheckUMUsers4VM skip every user, so
            // voicemail checks pause during the directory poll. It is cleared at the end of
            // finally.
            bCheckForUMuserIsRunning = true;
            DirectorySearcher dsLDAP = null;
            SearchResultCollection src = null;

            try
            {
                dsLDAP = new System.DirectoryServices.DirectorySearcher(new DirectoryEntry("LDAP://" + prefs.Domain));
                // In DEMO mode the directory search returns at most five results.
                if (DEMO) { dsLDAP.SizeLimit = 5; }

                dsLDAP.SearchScope = SearchScope.Subtree;                   //wildcard subtree search
                dsLDAP.Filter = @"(&(objectCategory=person)(objectclass=user)" +
                            //look for enabled as well as disbled users (first inner filter)
                            // 1.2.840.113556.1.4.803 = the OID for a bitwise "and" matching rule.
                            //http://msdn.microsoft.com/en-us/library/aa746475(VS.85).aspx#_msexch_msexcheumenabledflags_gtf

                            //get users with um enabled bit, but not um disbled in the same integer stored in ADS
                            //http://msdn.microsoft.com/en-us/library/cc708784(v=EXCHG.80).aspx#_msexch_msexcheumenabledflags

                            //( [ Fax-1 ] or [ UM-enabled ] or [ Fax-2  or [ UM-disabled ] ) and not [ UM-disabled ]
                            "(&(!(msExchUMEnabledFlags=830))(|(msExchUMEnabledFlags<=829)(msExchUMEnabledFlags=831))))";



                // DirectorySearcher always returns adspath, so it is read below without being
                // requested here.
                dsLDAP.PropertiesToLoad.Add("cn");
                dsLDAP.PropertiesToLoad.Add("proxyAddresses");
                dsLDAP.PropertiesToLoad.Add("mail");

                src = dsLDAP.FindAll();

                string strName = "";
                DirectoryNumbers dn = new DirectoryNumbers();
                string strAdsPath = "";
                string strMail = "";

                foreach (SearchResult dsr in src)
                {
                    UserIsUMUser = true;
                    ResultPropertyCollection rpc = dsr.Properties;

                    // ResultPropertyCollection exposes property names in lower case, which is why
                    // the keys below are compared as "proxyaddresses" and "adspath".
                    foreach (System.Collections.DictionaryEntry de in rpc)
                    {
                        if ((string)de.Key == "cn")
                        {
                            ResultPropertyValueCollection rpvc =
                                (ResultPropertyValueCollection)de.Value;
                            strName = (string)rpvc[0];

                        }
                        else
                            if ((string)de.Key == "proxyaddresses")
                            {
                                ResultPropertyValueCollection rpvc =
                                    (ResultPropertyValueCollection)de.Value;
                                // A failure here marks the result as not a UM user, so it is
                                // logged and skipped instead of added.
                                if (GetNumbersAndPrimaryEmail(rpvc, out dn, out strMail))
                                {
                                    rpvc = null;
                                }
                                else
                                {
                                    UserIsUMUser = false;
                                }
                            }

                            else if ((string)de.Key == "adspath")
                            {
                                ResultPropertyValueCollection rpvc =
                                    (ResultPropertyValueCollection)de.Value;
                                strAdsPath = (string)rpvc[0];
                            }
                    }

                    if (UserIsUMUser)
                    {
                        UMUser NewUMuser = new UMUser();
                        NewUMuser.AdsPath = strAdsPath;
                        NewUMuser.Name = strName;
                        NewUMuser.Numbers = dn;
                        NewUMuser.EMail = strMail;


                        if (IsUserValidate(NewUMuser))
                        {
                            // Excluded users are still kept in memory but marked disabled, so the
                            // scan loops skip their voicemail.
                            if (isUserExcluded(NewUMuser.AdsPath))
                            {
                                NewUMuser.IsUserEnabled = false;
                            }

                            AddUMUserCheckDups(NewUMuser);
                        }
                        else
                        {
                            eventLog1.WriteEntry("Skipping UM user: " + strName + ", the user account might be disabled in Active Directory.", EventLogEntryType.Warning, 201);
                        }
                    }
                    else
                    {
                        eventLog1.WriteEntry("Skipping UM user " + strName + ", error getting directory numbers",
                        EventLogEntryType.Warning, 206);
                    }
                }
            }
            catch (System.Exception ex)
            {
                if (prefs.ShowDebugErrors)
                {
                    eventLog1.WriteEntry("GetUMUsers->Exception: " + ex.Message, EventLogEntryType.Error, 200);
                }
            }
            finally
            {
                // Cleanup, the thread limit recalculation and clearing bCheckForUMuserIsRunning
                // run even when the search throws, so the voicemail scan resumes.
                if (src != null) src.Dispose();
                if (dsLDAP != null) dsLDAP.Dispose();
                // Recalculated after every poll, so a default setting follows the current number
                // of users.
                CalcMAXThreads(); //call to calc numbers of threads for checking UM users

                if (DEMO)
                {
                    eventLog1.WriteEntry("Demo version only allows for five lines. Current users are: " + GetUsersInUMUsers(), EventLogEntryType.Information, 500);
                }

                if (prefs.ShowDebugErrors)
                {
                    //inform the adminstrator on the counts of directory numbers found in LDAP
                    eventLog1.WriteEntry("ADS Poll found " + umUsers.Count.ToString() + " UM users", EventLogEntryType.Information, 210);
                }
                bCheckForUMuserIsRunning = false;
            }
        }

        /// <summary>
        /// Returns a string of each user & their default directory number
        /// still left running in the service.
        /// </summary>
        /// <returns> user name, default directory number</returns>
        private string GetUsersInUMUsers()
        {
            string users = "";
            for (int i = 0; i < umUsers.Count; i++)
            {
                users = users + umUsers[i].Name + "," + umUsers[i].Numbers[0] + Environment.NewLine;
            }

            return users;
        }

        /// <summary>
        /// Gets all the proxyaddresses of a user.
        /// This includes EUM and SIP which is
        /// SMTP: the primary e-mail address.
        /// </summary>
        /// <param name="rpvc">This is ResultPropertyValueCollection obj of proxyaddresses</param>
        /// <param name="dirNums">Out: sip addresses that include extensions, "XYZ@mySipServer"</param>
        /// <param name="PrimaryEmailAddress">Out string of the primary e-mail address</param>
        /// <returns>TRUE if the proxyaddresses could be read</returns>
        private bool GetNumbersAndPrimaryEmail(ResultPropertyValueCollection rpvc, out DirectoryNumbers dirNums, out string PrimaryEmailAddress)
        {
            try
            {
                DirectoryNumbers dn = new DirectoryNumbers();
                string email = "";

                // The prefix tests are case sensitive. The uppercase EUM entry is inserted at
                // index 0, so Numbers[0] is the default extension; lowercase eum entries follow
                // it. Only the uppercase SMTP entry is taken as the primary address.
                foreach (string s in rpvc)
                {
                    //strip all the proxyaddresses atributes
                    if (s.StartsWith("EUM"))
                    {
                        //this is the default from address entry (Line/Extn this will be the from)
                        dn.Insert(0, GetCleanNumber(s));
                    }
                    else if (s.StartsWith("eum"))
                    {
                        //once default is found then any lower case eum's are users with multiple extensions
                        dn.Add(GetCleanNumber(s));

                    }
                    else if (s.StartsWith("SMTP"))
                    {
                        string[] addressParts = s.Split(':');
                        // An address with no colon or with more than one is ignored, and the
                        // e-mail keeps the value found so far.
                        if (addressParts.Length == 2)
                        {
                            email = addressParts[1];
                        }
                    }
                }

                PrimaryEmailAddress = email;
                dirNums = dn;
                // Returns true even when no EUM or SMTP entry was present; the list is then empty
                // and the e-mail is an empty string.
                return true;

            }
            catch (System.Exception ex)
            {
                eventLog1.WriteEntry(ex.Message, EventLogEntryType.Error, 350);
                PrimaryEmailAddress = null;
                dirNums = null;
                return false;
            }
        }

        /// <summary>
        /// Determines if a user is enable from Active Directory(ADS)
        /// </summary>
        /// <param name="UmUserAdsPath">AdsPath of the UM user</param>
        /// <returns>States if the user is enableled</returns>
        private bool IsUserEnabledInADS(string UmUserAdsPath)
        {
            bool IsUserEnabled = false;

            UMUser user;

            // A user not yet in umUsers is not looked up, and the result is false. Otherwise the
            // stored enabled flag is updated and plugins are told.
            if (umUsers.GetUMUser(UmUserAdsPath, out user))
            {
                adsLib.GetAccountStatus(user.AdsPath, ref IsUserEnabled);
                user.IsUserEnabled = IsUserEnabled;
                CallPluginUMUserUpdate(user);
            }
            return IsUserEnabled;
        }

        /// <summary>
        /// Determines if a user has an AdsPath, an e-mail address or a directory number,
        /// otherwise if the user has a name and is enabled
        /// </summary>
        /// <param name="NewUMUser">A UMUser object to be validate</param>
        /// <returns>State if the use is validate</returns>
        private bool IsUserValidate(UMUser NewUMUser)
        {
            // Any non-empty AdsPath, e-mail or default number is enough. The enabled lookup is
            // reached only when all three are empty.
            if ((NewUMUser.AdsPath != "") ||
               (NewUMUser.EMail != "") ||
               (NewUMUser.Numbers[0] != "") ||
               ((NewUMUser.Name != "") &&
               (IsUserEnabledInADS(NewUMUser.AdsPath))))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a MWI msg to all lamps in umUsers to be OFF.
        /// </summary>
        private void SetAllLampsOff()
        {
            // An off message goes to every in-memory user whether or not its lamp was recorded as
            // on, and LampOn is left unchanged.
            for (int i = 0; i < umUsers.Count; i++)
            {
                SendNotifySipMessage(false, umUsers[i]);
            }
        }

        /// <summary>
        /// Used to Notify the SIP server (asterisk or cisco) to turn a specific lamp on or off
        /// </summary>
        /// <param name="LampOn">True to turn lamp on, False to turn lamp off</param>
        /// <param name="usr">The UMUser object to send to SIP server</param>
        private void SendNotifySipMessage(bool LampOn, UMUser usr)
        {
            try
            {
                SipServer currentsvr;
                bool retry = true;
                bool specPBXfound = false;

                // Each directory number of the user is routed separately. A specified PBX matching
                // the extension takes precedence; otherwise DetermineSipServer picks the server.
                for (int numb = 0; numb < usr.Numbers.Count; numb++)
                {
                    if (prefs.specifiedPBXs.Count > 0)
                    {
                        SpecifiedPBX spbx = CheckSpecifiedPBX(usr.Numbers[numb]);
                        if (spbx != null)
                        {
                            //specified pbx found
                            currentsvr = spbx.PbxToSipServer();
                            specPBXfound = true;
                        }
                        else
                            currentsvr = DetermineSipServer();
                    }
                    else
                        currentsvr = DetermineSipServer();

                    //if check server is true, ping server other wise skip
                    if (prefs.CheckSipServerBeforeSending)
                    {
                        //only try this a 1000 times
                        retry = true;
                        int t = 0;
                        // Each attempt pings with a 500 ms timeout, so 1000 attempts can hold this
                        // thread for about 500 seconds per number. With round robin every retry
                        // moves on to the next server; without it the same server is pinged again.
                        while (retry)
                        {
                            CheckSipServerStatus(ref currentsvr);

                            if (currentsvr.State == SipServerStates.Up)
                            {
                                retry = false;
                            }
                            else
                            {
                                //try another server
                                currentsvr = DetermineSipServer();
                            }

                            t++;

                            //timeout after 1000 is reached
                            if (t == 1000)
                                retry = false;
                        }
                    }

                    if (currentsvr != null)
                    {
                        // When checking is enabled and no server answered, nothing is sent for
                        // this number.
                        if (prefs.CheckSipServerBeforeSending)
                        {
                            //if server is up AND check server is true
                            if (currentsvr.State == SipServerStates.Up)
                            {
                                //send msg to sip server SipNotifier.exe <ip> <port> <extension> <0||1>
                                SendNotifySipMessage(currentsvr.HostName, currentsvr.PortNumber.ToString(), usr.Numbers[numb], LampOn, usr.Name, ref currentsvr, specPBXfound);
                            }
                        }

                        //check server is false
                        else
                        {
                            SendNotifySipMessage(currentsvr.HostName, currentsvr.PortNumber.ToString(), usr.Numbers[numb], LampOn, usr.Name, ref currentsvr, specPBXfound);
                        }
                    }
                    else
                        eventLog1.WriteEntry("No SIP servers found", EventLogEntryType.Error, 750);
                }

            }
            catch (System.Exception ex)
            {
                // Any exception ends the loop, so the remaining numbers of this user get no
                // message.
                eventLog1.WriteEntry("No SIP servers found:" + ex.Message, EventLogEntryType.Error, 750);
            }

        }

        /// <summary>
        /// Used to Notify the SIP server (asterisk or cisco) to turn a specific lamp on or off
        /// </summary>
        /// <param name="server">IP address of the SIP server</param>
        /// <param name="port">Port number the SIP server is listening on</param>
        /// <param name="ext">Extension SIP server is to set to on,off</param>
        /// <param name="MwiOn">True to turn lamp on, False to turn lamp off</param>
        private void SendNotifySipMessage(string server, string port, string ext, bool MwiOn, string userName, ref SipServer sipSvr, bool overridePBX)
        {
            //true send out-call on to sip server
            if (sipSvr.MWIOutcallEnabled == false)
            {
                //No outcall processing, use SipNotifier.exe
                string filename = "SipNotifier.exe";
                // The lamp state is passed as "True" or "False" from bool.ToString. The fifth
                // argument is always the literal "true".
                System.Diagnostics.ProcessStartInfo processInfo =
                    new System.Diagnostics.ProcessStartInfo(filename, QuoteArgument(server) + " " + QuoteArgument(port) + " " + QuoteArgument(ext) + " " + MwiOn.ToString() + " " + "true");
                processInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                // The executable is named without a path. With shell execute, the default here,
                // the working directory is where it is looked for, so it must sit next to the
                // service.
                processInfo.WorkingDirectory = System.Windows.Forms.Application.StartupPath;
                processInfo.ErrorDialog = true;
                // The process is started without waiting. Its exit code and output are not
                // checked, so a failed notify is not seen here.
                System.Diagnostics.Process.Start(processInfo);
            }
            else
            {
                // In out-call mode the call goes to the configured on or off number at the server
                // host, with the user's extension as the caller.
                if (MwiOn == true)
                {
                    //Call for MWI on, Start Exe SipOutCall "Address" "Port" "To" "From"
                    SendMWIOutcall(server, port, sipSvr.MWIOutcallOn + "@" + server, ext);

                }
                else
                {
                    //Call for MWI Off, Start Exe SipOutCall "Address" "Port" "To" "From"
                    SendMWIOutcall(server, port, sipSvr.MWIOutcallOff + "@" + server, ext);
                }
            }

            if (prefs.ShowDebugErrors)
            {
                if (overridePBX == true)
                {
                    if (sipSvr.MWIOutcallEnabled == false)
                        eventLog1.WriteEntry("Specified PBX, notify SIP server: " + server + ":" + port + " at extension: " + ext + " to turn lamp: " + MwiOn.ToString() + " User: " + userName, EventLogEntryType.Information, 400);
                    else
                        eventLog1.WriteEntry("Specified PBX, Callout SIP server: " + server + ":" + port + " at extension: " + ext + " to turn lamp: " + MwiOn.ToString() + " User: " + userName, EventLogEntryType.Information, 400);
                }
                else
                {
                    if (sipSvr.MWIOutcallEnabled == false)
                        eventLog1.WriteEntry("Notify SIP server: " + server + ":" + port + " at extension: " + ext + " to turn lamp: " + MwiOn.ToString() + " User: " + userName, EventLogEntryType.Information, 400);
                    else
                        eventLog1.WriteEntry("CallOut SIP server: " + server + ":" + port + " at extension: " + ext + " to turn lamp: " + MwiOn.ToString() + " User: " + userName, EventLogEntryType.Information, 400);
                }
            }
        }

        /// <summary>
        /// Starts a new process to issue MWI outcall
        /// </summary>
        /// <param name="server">Sip server's IP</param>
        /// <param name="port">Sip server's port number</param>
        /// <param name="to">Extension to send MWI out-call</param>
        /// <param name="from">Extension to use as FROM address (MWI source)</param>
        private void SendMWIOutcall(string server, string port, string to, string from)
        {
            try
            {
                string filename = "SIPOutCall.exe";
                System.Diagnostics.ProcessStartInfo processInfo =
                   new System.Diagnostics.ProcessStartInfo(filename, QuoteArgument(server) + " " + QuoteArgument(port) + " " + QuoteArgument(to) + " " + QuoteArgument(from));
                processInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                processInfo.WorkingDirectory = System.Windows.Forms.Application.StartupPath;
                processInfo.ErrorDialog = true;
                System.Diagnostics.Process.Start(processInfo);
            }
            catch (Exception ex)
            {
                // Start failures, such as a missing executable, are logged instead of thrown, so
                // the remaining numbers of the user are still processed.
                eventLog1.WriteEntry(ex.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Wraps a value in quotes so it is passed as a single command line argument
        /// </summary>
        /// <param name="value">Value to pass</param>
        /// <returns>The quoted value</returns>
        private static string QuoteArgument(string value)
        {
            // A null value still yields an empty quoted argument, so the arguments after it keep
            // their positions.
            if (value == null)
                return "\"\"";

            // Embedded quotes are removed and trailing backslashes trimmed because, under Windows
            // command-line parsing, a backslash just before the closing quote would escape it and
            // merge this argument with the next. Example: C:\dir\ becomes "C:\dir", and a"b
            // becomes "ab".
            return "\"" + value.Replace("\"", "").TrimEnd('\\') + "\"";
        }

        /// <summary>
        /// This determines what is the next highest priority SIP server that will be used
        /// to send MWI on/off messages
        /// </summary>
        /// <returns>The SIP server that was determined to be the highest priority</returns>
        private SipServer DetermineSipServer()
        {
            SipServer retv;

            //use lastsipserverpriorityused to find the next sip server that is due to be used
            if (prefs.RoundRobinSIPSvrs)
            {
                // With round robin and an empty server list the result is null.
                if (prefs.sipServers.Count > 0)
                {
                    //determine the next SIP server and its location in the arraylist
                    retv = prefs.sipServers.GetNextSipServer(intLastSipPriorityUsed);

                    //set intLastSipPriorityused to this number we will use the next time
                    intLastSipPriorityUsed = retv.Priority;
                    // The priority just used is remembered, so the next call continues from it.
                    return retv;
                }
            }
            else
            {
                //used no round robin, use the priority
                retv = prefs.sipServers.GetHighestPriorityServer();
                // Without round robin the highest priority server is always returned, so retries
                // in SendNotifySipMessage keep trying the same server.
                intLastSipPriorityUsed = retv.Priority;
                return retv;
            }
            return null;
        }

        /// <summary>
        /// Checks the status of an spepcifed SIP server
        /// </summary>
        /// <param name="svr">SipServer obj</param>
        /// <returns>True if server is UP, False if the server is down</returns>
        private bool CheckSipServerStatus(ref SipServer svr)
        {
            try
            {
                Ping pingSender = new Ping();
                // Only an ICMP echo reply within 500 ms counts as up; a server that answers SIP
                // but blocks ping is marked down.
                PingReply reply = pingSender.Send(svr.HostName, 500);

                if (reply.Status == IPStatus.Success)
                {
                    svr.State = SipServerStates.Up;
                    pingSender.Dispose();
                    return true;
                }

                svr.State = SipServerStates.Down;
                pingSender.Dispose();
                return false;
            }
            catch (Exception ex)
            {
                // On an exception, such as an unresolvable host, the state is left as it was and
                // false is returned.
                eventLog1.WriteEntry("CheckSipServerStatus error: " + ex.Message, EventLogEntryType.Error, 800);
                return false;
            }
        }

        /// <summary>
        /// Checks if a specified PBX exist
        /// </summary>
        /// <param name="ext">Extension of user or pbox to check</param>
        /// <returns>A specified PBX found</returns>
        private SpecifiedPBX CheckSpecifiedPBX(string ext)
        {
            SpecifiedPBX spbx;
            string exten = "";

            try
            {
                // Only the part before '@' is matched, e.g. "1234@host" looks up "1234".
                exten = ext.Split('@')[0];
            }
            catch (Exception) { }

            if (prefs.specifiedPBXs.GetSpecifiedPBX(exten, out spbx))
            {
                return spbx;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Load all the plugins in <ServiceInstallDir>\Plugins
        /// </summary>
        private void LoadPlugins()
        {

            try
            {
                if (!Directory.Exists(System.Windows.Forms.Application.StartupPath + "\\plugins"))
                {
                    //crreate the directory if not currently created
                    if (!Directory.CreateDirectory(System.Windows.Forms.Application.StartupPath + "\\plugins").Exists)
                    {
                        eventLog1.WriteEntry("Error creating plugins directory", EventLogEntryType.Error, 702);
                        return;
                    }
                }

            }
            catch (IOException ex)
            {
                eventLog1.WriteEntry(ex.Message, EventLogEntryType.Error, 703);
            }

            //read all the files in the directory and load them
            string[] pluginFiles = Directory.GetFiles(System.Windows.Forms.Application.StartupPath + "\\plugins", "*.dll");
            for (int i = 0; i < pluginFiles.Length; i++)
            {
                try
                {
                    //load the exe
                    FileInfo fl = new FileInfo(pluginFiles[i]);
                    // Every type in the file that implements the plugin interface becomes a plugin
                    // instance, so one file can add several.
                    System.Reflection.Assembly asm = System.Reflection.Assembly.LoadFile(fl.FullName);

                    //get the types from the file
                    System.Type[] types = asm.GetTypes();
                    for (int n = 0; n < types.Length; n++)
                    {
                        //call the reflection function to get the interface if one exist
                        if (LoadExchangeMwiPlugins(types[n]))
                        {
                            //print to event
                            eventLog1.WriteEntry("Plugin loaded: " + types[n].Name, EventLogEntryType.Information, 700);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // A file that cannot be loaded, or whose types cannot be created, is logged
                    // and skipped. Instances already created from it stay loaded.
                    eventLog1.WriteEntry(ex.Message, EventLogEntryType.Error, 701);
                    //if error occurs, skip file and move on
                }
            }
        }

        /// <summary>
        /// Determines if an object "type" has the IExchangeMwiPlugin interface
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private bool LoadExchangeMwiPlugins(System.Type type)
        {
            //try and get the interface
            System.Type iType = type.GetInterface("RenroVia.IExchangeMwiPlugin");

            //if return object is null then interface doesnt exist
            if (iType != null)
            {
                //add instance type to plugins array list
                Plugins.Add((IExchangeMwiPlugin)Activator.CreateInstance(type));
                // Reaching here means the type matched the interface by its full name and was
                // built through a public parameterless constructor.
                return true;
            }
            else
            {
                return false;
            }
        }

        //calls plugins method NewUserFound()
        private void CallPluginNewUMUserFound(UMUser u)
        {
            for (int i = 0; i < Plugins.Count; i++)
            {
                // Plugins get the result of CloneUMUser, not the stored record.
                Plugins[i].NewUMUserFound(u.CloneUMUser());
            }
        }

        //calls plugins method UMUserUpdate()
        private void CallPluginUMUserUpdate(UMUser u)
        {
            for (int i = 0; i < Plugins.Count; i++)
            {
                Plugins[i].UMUserUpdate(u.CloneUMUser());
            }
        }

        //calls plugins method Starting()
        private void CallPluginOnStart(string[] args)
        {
            for (int i = 0; i < Plugins.Count; i++)
            {
                Plugins[i].Starting(args, Application.StartupPath + "\\plugins\\");
            }
        }

        //calls plugins method PreferencesChanged()
        private void CallPluginOnPrefChanged()
        {
            for (int i = 0; i < Plugins.Count; i++)
            {
                // Plugins get the result of ClonePreferences, not the live prefs object.
                Plugins[i].PreferencesChanged(prefs.ClonePreferences());
            }
        }

        /// <summary>
        /// Preferences are replaced only when the file loads; a failed load keeps the current
        /// settings. FileSystemWatcher can raise Changed more than once for one save, and each
        /// successful load notifies the plugins again.
        /// </summary>
        private void PrefFileSystemWatcher1_Changed(object sender, System.IO.FileSystemEventArgs e)
        {
            Prefs p;
            if (Prefs.LoadPrefs(out p))
            {
                lock (lockThis)
                {
                    // Values derived from prefs in OnStart, such as the poll interval and the
                    // starting SIP priority, keep their start-up values after this swap.
                    prefs = p;
                }

                CallPluginOnPrefChanged();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        #region Generated designer code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.eventLog1 = new System.Diagnostics.EventLog();
            this.PrefFileSystemWatcher1 = new System.IO.FileSystemWatcher();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.PrefFileSystemWatcher1)).BeginInit();
            // 
            // eventLog1
            // 
            this.eventLog1.Log = "Application";
            this.eventLog1.Source = "ExchangeMWI";
            // 
            // PrefFileSystemWatcher1
            // 
            this.PrefFileSystemWatcher1.EnableRaisingEvents = true;
            this.PrefFileSystemWatcher1.Filter = "prefs.xml";
            this.PrefFileSystemWatcher1.Changed += new System.IO.FileSystemEventHandler(this.PrefFileSystemWatcher1_Changed);
            // 
            // ExchangeMWI
            // 
            this.CanShutdown = true;
            this.ServiceName = "ExchangeMWI";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.PrefFileSystemWatcher1)).EndInit();

        }
        #endregion

    }
}
