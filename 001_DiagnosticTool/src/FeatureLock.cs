/*
 * Reads and writes a per-user encrypted XML list of named features, each marked locked or
 * unlocked, and answers whether a feature may be used. CreateNew encrypts the given text with
 * Windows DPAPI in current-user scope, writes it to disk, then reloads it through LoadFromFile to
 * check it can be read back. LoadFromFile decrypts the file, parses its Feature elements and sets
 * Enabled only when the whole load succeeds. IsLocked reads the instance held at
 * App.Instance.FeatureLock and answers locked whenever anything is in doubt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Diagnostic_Tool
{
    public class FeatureLock
    {
        public enum LockState { Locked, Unlocked }

        public class FeatureState 
        {
            public FeatureState()
            { 
                Locked = LockState.Locked;
            }

            public FeatureState(string name, LockState lockState) 
            { 
                Locked = lockState;
                Name = name;
            }

            public LockState Locked;
            public string Name;
        }

        public FeatureLock()
        {
            Enabled = false;
            Features = new Dictionary<string, FeatureState>();
        }

        public bool Enabled { get; private set; }
        public IDictionary<string, FeatureState> Features { get; private set; }

        StringBuilder sb = new StringBuilder();

        public static FeatureLock LoadFromFile(string filename)
        {
            var ret = new FeatureLock();

            try
            {
                var bytes = File.ReadAllBytes(filename);
                // Only the same Windows user account can decrypt this; for any other account
                // Unprotect throws, the general catch logs it, and Enabled stays false.
                bytes = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);

                var xml = XElement.Parse(Encoding.Default.GetString(bytes));

                foreach (var e in xml.Elements("Feature").Select(c => c))
                {
                    var name = e.Attribute("Name");
                    var state = e.Attribute("State");

                    // A Feature element lacking Name or State is skipped, so one bad entry does
                    // not fail the whole load.
                    if (null == name || null == state)
                    {
                        App.Log.Debug("FeatureLock file has an invalid Feature element, skipping.");
                        continue;
                    }

                    var featureName = name.Value;
                    var featureState = state.Value;

                    // Any State other than exactly "LOCKED" means unlocked, so "locked" in lower
                    // case unlocks. A repeated Name makes Add throw, which ends the load in the
                    // catch with Enabled still false.
                    ret.Features.Add(featureName, new FeatureState(featureName, featureState == "LOCKED" ? LockState.Locked : LockState.Unlocked));
                }

                // Reached only when decryption, parsing and every Add succeeded.
                ret.Enabled = true;
            }
            catch (FileNotFoundException) { }
            catch (Exception e) { App.Log.ErrorException("Failed to load FeatureLock file.", e); }

            return ret;
        }

        public static FeatureLock CreateNew(string featureData, string filename)
        {
            new FeatureLock();

            byte[] productKey = ProtectedData.Protect(Encoding.Default.GetBytes(featureData), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(filename, productKey);

            // now verify if we can read it as well.
            return LoadFromFile(filename);
        }

        /// <summary>
        /// Returns true if a given feature is locked, and the user is not allowed to use the feature.
        /// </summary>
        public static bool IsLocked(string featureName)
        {
            try
            {
                var featureLock = App.Instance.FeatureLock;

                if(featureLock == null)
                {
                    return true;
                }

                if (!featureLock.Enabled)
                {
                    return true;
                }

                // A feature the file does not list counts as locked, as does any state other than
                // Unlocked.
                return !featureLock.Features.ContainsKey(featureName) || featureLock.Features[featureName].Locked != LockState.Unlocked;
            }
            catch (Exception e) { App.Log.ErrorException("FeatureLock failure", e); return true; }
        }
    }
}
