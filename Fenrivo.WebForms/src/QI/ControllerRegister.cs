/*
 * Keeps the application's live Controller instances in a locked set, with a concurrent SSID index
 * beside it, and registers itself with the hosting environment so that Stop runs when the
 * application unloads. Stop writes each controller's session credentials, configuration and NIA
 * tokens to a "<AspNetSessionId>.sav" file in the Sessions folder. AddInstance later reads that
 * file back through GetControllerData, deletes it, and copies the data onto the new controller if
 * it has not outlived the session timeout. When the set becomes empty, RemoveInvalidSessions
 * deletes .sav files older than the timeout. Stop encrypts with the same GetEncryptor pair whose
 * GetDecryptor counterpart the file sweep uses, so files written on shutdown stay readable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.Security;
using System.Threading;
using System.Xml.Serialization;
using System.IO;

using Fenrivo.WebForms;

using Dingo.Authentication.Nia;
using System.Collections.Concurrent;
using System.IdentityModel.Tokens;
using System.Security.Cryptography;
using System.Web.Configuration;
using System.Web.Hosting;

namespace Fenrivo.WebForms.QI
{
    internal class ControllerRegister : IRegisteredObject
    {

        /// <summary>
        /// Set to true only inside Stop, under the _controllers lock; once it is true AddInstance
        /// ignores new controllers, so none can join after saving has begun.
        /// </summary>
        public static bool IsShuttingDown { get; private set; }

        /// <summary>
        /// Also serves as the lock for every membership change and for Stop, so registration,
        /// removal and shutdown saving never overlap.
        /// </summary>
        private readonly HashSet<Controller> _controllers = new HashSet<Controller>();

        /// <summary>
        /// Secondary index: SSID -> Controller.
        /// Populated on registration for fast SSID lookups.
        /// </summary>
        private readonly ConcurrentDictionary<string, Controller> _ssidMap = new ConcurrentDictionary<string, Controller>();

        public ControllerRegister()
        {
            // The hosting environment then calls IRegisteredObject.Stop on shutdown, and Stop
            // unregisters in its finally block.
            HostingEnvironment.RegisterObject(this);
        }

        public Controller GetInstanceBySSID(string ssid)
        {
            if (string.IsNullOrEmpty(ssid)) return null;
            if (_ssidMap.TryGetValue(ssid, out var controller))
            {
                // A hit refreshes LastAccess, which keeps the controller from being dropped by the
                // expiry pass in RemoveInvalidSessions; GetInstanceBySessionId does not refresh
                // it.
                controller.LastAccess = DateTime.UtcNow;
                return controller;
            }
            return null;
        }

        public Controller GetInstanceBySessionId(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId)) return null;
            // Linear scan under the lock that returns the first controller whose AspNetSessionId
            // matches.
            lock (_controllers)
            {
                foreach (var c in _controllers)
                {
                    if (c.AspNetSessionId == sessionId)
                        return c;
                }
            }
            return null;
        }

        /// <summary>
        /// Register a SSID -> Controller mapping.
        /// </summary>
        public void RegisterSSID(string ssid, Controller controller)
        {
            if (string.IsNullOrEmpty(ssid) || controller == null) return;
            // The indexer overwrites an existing entry, so the latest controller registered for an
            // SSID wins; one controller may own several SSIDs, and RemoveInstance clears them all.
            _ssidMap[ssid] = controller;
        }

        public void AddInstance(Controller instance, Boolean readPersistedData = true)
        {
            if (IsShuttingDown) return;
            lock (_controllers)
            {
                // Checked a second time under the lock because Stop may have set the flag while
                // this thread waited for it.
                if (IsShuttingDown) return;
                _controllers.Add(instance);

                // Register SSID in the concurrent dictionary for fast lookups
                if (!string.IsNullOrEmpty(instance.CurrentSSID))
                    RegisterSSID(instance.CurrentSSID, instance);

                // The session file is named after the ASP.NET session id, so without one there is
                // nothing to look up.
                if (readPersistedData && !string.IsNullOrEmpty(instance.AspNetSessionId))
                {
                    ControllerPersistenceData data;
                    try
                    {
                        // GetControllerData deletes the file once it has read it, so persisted
                        // data is restored at most once per session id.
                        data = GetControllerData(instance);
                    }
                    catch (System.Security.Cryptography.CryptographicException)
                    {
                        // we falled back to controller based encryption, let's repeat this with key
                        using (var decryptor = Controller.GetDecryptor(instance.Config, isEncrypted: true))
                            data = GetControllerData(instance, decryptor);
                    }

                    // Session.Timeout is in minutes; with no context or session, or if reading it
                    // throws, the default of 20 stays.
                    var context = HttpContextAccessor.HttpContext;
                    if (data != null)
                    {
                        Controller.WriteToLog("Session loaded from " + instance.AspNetSessionId + ".sav, user: \"" + data.SessionUserName + "\"", isException: false);

                        // read current session timeout from session first
                        var expiration = 20;
                        try
                        {
                            expiration = context?.Session?.Timeout ?? 20;
                        }
                        catch { }

                        // Example: data saved 25 minutes ago with a 20-minute timeout returns here
                        // without restoring anything; the file is already gone and the controller
                        // stays registered with no session data.
                        if ((DateTime.UtcNow - data.LastAccess).TotalMinutes > expiration) return;

                        instance.SessionTicket = data.SessionTicket;
                        instance.SessionUserName = data.SessionUserName;
                        instance.SessionPassword = data.SessionPassword;
                        instance.SessionConfiguration = data.SessionConfiguration;
                        // Set to now rather than the saved time, so a restored controller gets a
                        // full timeout before the expiry pass can drop it.
                        instance.LastAccess = DateTime.UtcNow;

                        // Restore NIA tokens if available
                        if (!string.IsNullOrEmpty(data.NiaSaml2Token) || !string.IsNullOrEmpty(data.ActAsToken))
                        {
                            // Either token may be present alone; SetNiaData handles each one
                            // independently.
                            SetNiaData(instance, data);
                        }
                    }
                }
            }
        }

        private void SetNiaData(Controller instance, ControllerPersistenceData data)
        {
            if (!string.IsNullOrEmpty(data.NiaSaml2Token))
            {
                // Only the session index, personal id and token string are persisted; the other
                // constructor arguments get null or the current UTC time.
                var niaAuth = new NiaAuthResult(
                    null,
                    null,
                    data.NiaSessionIndex,
                    data.NiaPersonalId,
                    DateTime.UtcNow,
                    DateTime.UtcNow,
                    null,
                    data.NiaSaml2Token);
                instance.NiaAuthentication = niaAuth;
            }

            if (!string.IsNullOrEmpty(data.ActAsToken))
            {
                // Parses the XML string that WriteNiaData produced from the ActAs token.
                instance.NiaActAsToken = Dingo.Authentication.Nia.Extensions.ToSecurityToken(data.ActAsToken);
            }
        }

        public void RemoveInstance(Controller instance)
        {
            lock (_controllers)
            {
                // Runs under the lock so that Stop never sees a half-removed controller.
                _controllers.Remove(instance);

                // Clean up SSID map entries for this controller
                var keysToRemove = _ssidMap.Where(kvp => kvp.Value == instance).Select(kvp => kvp.Key).ToList();
                // Keys are collected first and then removed, so the concurrent map is not changed
                // while the query is enumerating it.
                foreach (var key in keysToRemove)
                    _ssidMap.TryRemove(key, out _);

                // The set is empty at this point, so only the file sweep in RemoveInvalidSessions
                // can have an effect from this call.
                if (_controllers.Count == 0)
                {
                    // executes when all instances are removed and nothing needs to be saved
                    RemoveInvalidSessions();
                }
            }

        }

        internal void RemoveInvalidSessions()
        {
            try
            {
                var context = HttpContextAccessor.HttpContext;

                // -1 marks "no live session"; the configured sessionState timeout in web.config is
                // then used.
                var timeout = -1;
                try
                {
                    timeout = context?.Session?.Timeout ?? -1;
                }
                catch { }

                if (timeout == -1)
                {
                    var section = (SessionStateSection)WebConfigurationManager.GetSection("system.web/sessionState");
                    timeout = (int)section.Timeout.TotalMinutes;
                }

                var dir = new System.IO.DirectoryInfo(HostingEnvironment.MapPath(Controller.RootDir + "Sessions/"));
                if (dir.Exists)
                {
                    var sessionFiles = dir.EnumerateFiles("*.sav");
                    foreach (var sessionFile in sessionFiles)
                    {
                        try
                        {
                            // Same pair of calls as the encryptor in Stop (null config first, then
                            // the loaded config), so files written on shutdown decrypt here.
                            var decryptor = Controller.GetDecryptor(null, isEncrypted: false)
                                ?? Controller.GetDecryptor(Controller.LoadConfig(), isEncrypted: false);

                            var data = ControllerPersistenceData.LoadFromFile(sessionFile.FullName, decryptor);
                            // Files older than the timeout are deleted; a file that fails to load
                            // is logged and left in place, and the loop goes on to the next file.
                            if ((DateTime.UtcNow - data.LastAccess).TotalMinutes > timeout)
                                sessionFile.Delete();
                        }
                        catch (Exception ex)
                        {
                            Controller.WriteToLog(ex);
                        }
                    }
                }

                // also... remove expired controller instances from memory
                var now = DateTime.UtcNow;
                // Materialised with ToList because RemoveInstance changes _controllers, which
                // would break a live enumeration.
                var expired = _controllers.Where(c => (now - c.LastAccess).TotalMinutes > timeout).ToList();
                foreach (var c in expired)
                    RemoveInstance(c);
            }
            catch (Exception)
            {
                // can't delete... ignore the error
            }
        }

        /// <summary>
        /// Uses the decryptor built from the controller's own config with isEncrypted false.
        /// </summary>
        public ControllerPersistenceData GetControllerData(Controller instance)
            => GetControllerData(instance, Controller.GetDecryptor(instance.Config, isEncrypted: false));

        public ControllerPersistenceData GetControllerData(Controller instance, ICryptoTransform decryptor)
        {
            var dir = HostingEnvironment.MapPath(Controller.RootDir + "Sessions/");
            // The folder is mapped from RootDir + "Sessions/", the same path Stop writes to.
            var path = dir + instance.AspNetSessionId + ".sav";
            if (!File.Exists(path)) return null;

            ControllerPersistenceData data;
            try
            {
                // A null decryptor is replaced by the one built without a config.
                data = ControllerPersistenceData.LoadFromFile(path, decryptor ?? Controller.GetDecryptor(null, isEncrypted: false));
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // we falled back to controller based encryption, let's repeat this with key
                decryptor = Controller.GetDecryptor(instance.Config, isEncrypted: true);
                try
                {
                    // Second attempt with the config-based decryptor and isEncrypted true; if this
                    // also fails with a CryptographicException, null is returned as if no file
                    // existed.
                    data = ControllerPersistenceData.LoadFromFile(path, decryptor);
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    // we will return null on any cryptographic exception - as if there is no file
                    data = null;
                }
            }

            // Reached whether data was loaded or set to null, so a file that cannot be decrypted
            // is removed too; any other exception propagates before this line and leaves the file
            // in place.
            File.Delete(path);

            return data;
        }

        void IRegisteredObject.Stop(bool immediate)
        {
            try
            {
                lock (_controllers)
                {
                    // Set inside the lock, so an AddInstance already waiting on it sees the flag
                    // and returns.
                    IsShuttingDown = true;
                    // until now we saved controllers one by one - on each authenticate authorize request
                    // we assume this was ok, because we could not know if or when would this instance be removed
                    // knowing that app is unloading,  we can cache the controller data and write it to disk all at once

                    // note: controllers are also removed from memory on session end event
                    if (_controllers.Count == 0) return;

                    var dir = HostingEnvironment.MapPath(Controller.RootDir + "Sessions/");

                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    foreach (var ctrl in _controllers)
                    {
                        // Controllers without a ticket or session configuration are skipped, so no
                        // file is written for them.
                        if (string.IsNullOrEmpty(ctrl.SessionTicket) || ctrl.SessionConfiguration == null)
                            continue; // there is not enough remaining data to save
                        var controllerData = new ControllerPersistenceData()
                        {
                            LastAccess = ctrl.LastAccess,
                            SessionTicket = ctrl.SessionTicket,
                            SessionUserName = ctrl.SessionUserName,
                            SessionPassword = ctrl.SessionPassword,
                            SessionConfiguration = ctrl.SessionConfiguration
                        };

                        // Persist NIA tokens if available
                        if (ctrl.NiaAuthentication != null || ctrl.NiaActAsToken != null)
                        {
                            WriteNiaData(ctrl, controllerData);
                        }
                        // Same naming as GetControllerData, which lets AddInstance find this file
                        // for the next controller with this session id.
                        var path = dir + ctrl.AspNetSessionId + ".sav";

                        var encryptor = Controller.GetEncryptor(null, isEncrypted: false)
                            ?? Controller.GetEncryptor(Controller.LoadConfig(), isEncrypted: false);

                        // File.Create in SaveToFile overwrites an existing file with the same
                        // name.
                        controllerData.SaveToFile(path, encryptor);
                        Controller.WriteToLog("Session for user \"" + ctrl.SessionUserName + "\" saved to file " + ctrl.AspNetSessionId + ".sav", isException: false);
                    }

                }
            }
            finally
            {
                // Runs even after the early return or an exception, so the object is always
                // unregistered.
                HostingEnvironment.UnregisterObject(this);
            }
        }

        /// <summary>
        /// Prefers the token XML string already held on the result and serializes the SecurityToken
        /// only when that string is empty; the ActAs token is always serialized.
        /// </summary>
        private void WriteNiaData(Controller controller, ControllerPersistenceData data)
        {
            // Persist NIA SAML2 token
            if (controller.NiaAuthentication is NiaAuthResult niaAuth)
            {
                // Use the already-stored XML string if available
                var samlToken = niaAuth.Saml2Token;

                // If not, serialize the SecurityToken
                if (string.IsNullOrEmpty(samlToken))
                {
                    samlToken = Dingo.Authentication.Nia.Extensions.ToXmlString(niaAuth.SecurityToken);
                }

                data.NiaSaml2Token = samlToken;
                data.NiaSessionIndex = niaAuth.SessionIndex;
                data.NiaPersonalId = niaAuth.PersonalId;
            }

            // Persist ActAs token if available
            if (controller.NiaActAsToken is SecurityToken actAsToken)
            {
                data.ActAsToken = Dingo.Authentication.Nia.Extensions.ToXmlString(actAsToken);
            }
        }
    }

}
