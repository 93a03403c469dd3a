/*
 * Gathers report data from the vehicle held by App.Instance. FillEcuIdentification resolves each
 * ECU identifier pair against the matching ECU and adds a described name and value to a
 * caller-supplied dictionary. It then finds one ECU by a fixed tag and substring test and adds
 * four more data item values read from it. Every write to that dictionary runs on the given
 * control's dispatcher while the caller waits. GetFreezeFrameData turns the Vehicle.ECM snapshot
 * record for a trouble code into report items with looked-up names and units.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Diagnostic_Tool.Utilities
{
    class ReportDataCollector {
        public ReportDataCollector() {
        }

        /// <summary>
        /// Throws only when the vehicle returns no identifier list; every other failure is caught
        /// and logged, so the dictionary may end up partly filled. Each ecuId entry is read as [0],
        /// a database identifier compared with ECUDBIdentifier, and [1], an id passed to
        /// GetECUIDNameAndValueById.
        /// </summary>
        public static void FillEcuIdentification(System.Windows.Controls.UserControl control, System.Collections.Generic.Dictionary<string, string> ecuInfo) {
            System.Collections.Generic.List<object[]> ecuIds = Diagnostic_Tool.App.Instance.Vehicle.GetAllECUID_Ids();
            if (ecuIds == null)
                throw new System.Exception(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(10540));
            foreach (object[] ecuId in ecuIds) {
                Diagnostic_Tool.App.Log.Debug(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(54988) + ((ecuId[1])?.ToString()));
                try {
                    // Every ECU is checked, so an identifier matching several ECUs yields several
                    // entries; a failed int cast of ecuId[0] or [1], or a lookup error, ends the
                    // scan for that ecuId only, through the catch below.
                    foreach (PRIVIVANVehicle.ECU.IECU ecu in Diagnostic_Tool.App.Instance.Vehicle.ECUs) {
                        if ((int)ecuId[0] == ecu.ECUDBIdentifier) {
                            object[] nameAndValue = ecu.EcuId.GetECUIDNameAndValueById((int)ecuId[1]);
                            // The Add runs on the control's dispatcher thread and Wait holds this
                            // thread until it is done, so entries are added one at a time in list
                            // order.
                            control.Dispatcher.BeginInvoke(new System.Action(() => {
                                try {
                                    Diagnostic_Tool.App.Log.Debug(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(73115) + nameAndValue[0]?.ToString() + A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(10764) + nameAndValue[2]?.ToString() + A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(10785) + nameAndValue[1]?.ToString());
                                    // nameAndValue[2] holds the tag that becomes the dictionary
                                    // key after description lookup, and nameAndValue[1] holds the
                                    // value text.
                                    string description = Diagnostic_Tool.App.Instance.DataLayerObj.GetDescriptionByTagName((string)nameAndValue[2], (string)nameAndValue[2]);
                                    // Dictionary.Add throws on a key already present, for example
                                    // when two identifiers resolve to the same description; that
                                    // throw is caught below and the later entry is dropped,
                                    // keeping the first. A fixed substring is stripped from the
                                    // value first.
                                    ecuInfo.Add(description, ((string)nameAndValue[1]).Replace(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(12584), ""));
                                }
                                catch (System.Exception addException) {
                                    Diagnostic_Tool.App.Log.DebugException(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(73144), addException);
                                }
                            })).Wait();
                        }
                    }
                }
                catch (System.Exception ex) {
                    Diagnostic_Tool.App.Log.ErrorException(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(12677) + ecuId[1]?.ToString(), ex);
                }
            }
            // Second pass: find the first ECU, in identifier-list order, whose identifier tag
            // equals a fixed tag and whose value contains a fixed substring; the length check
            // guards index 2.
            PRIVIVANVehicle.ECU.IECU foundEcu = null;
            foreach (object[] ecuId in ecuIds) {
                try {
                    foreach (PRIVIVANVehicle.ECU.IECU ecu in Diagnostic_Tool.App.Instance.Vehicle.ECUs) {
                        if ((int)ecuId[0] == ecu.ECUDBIdentifier) {
                            object[] nameAndValue = ecu.EcuId.GetECUIDNameAndValueById((int)ecuId[1]);
                            if (nameAndValue != null && nameAndValue.Length > 2 && nameAndValue[2].Equals(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(33717))) {
                                if (nameAndValue[1].ToString().Contains(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(33738))) {
                                    foundEcu = ecu;
                                    // This break leaves only the ECU loop; the check after it
                                    // stops the outer loop too.
                                    break;
                                }
                            }
                        }
                    }
                    if (foundEcu != null)
                        break;
                }
                catch (System.Exception ex) {
                    Diagnostic_Tool.App.Log.ErrorException(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(12677) + ecuId[1]?.ToString(), ex);
                }
            }
            try {
                if (foundEcu != null)
                {
                    // All four values are read on the calling thread before dispatching, so the
                    // dispatcher delegate only builds keys and adds entries.
                    string firstValue = foundEcu.GetDataItemValueByDescription(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(36326), Diagnostic_Tool.App.Instance.AccessLevel);
                    string secondValue = foundEcu.GetDataItemValueByDescription(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(36345), Diagnostic_Tool.App.Instance.AccessLevel);
                    string thirdValue = foundEcu.GetDataItemValueByDescription(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(36366), Diagnostic_Tool.App.Instance.AccessLevel);
                    string fourthValue = foundEcu.GetDataItemValueByDescription(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(36393), Diagnostic_Tool.App.Instance.AccessLevel);
                    Diagnostic_Tool.App.Log.Debug(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(36424) + firstValue);
                    Diagnostic_Tool.App.Log.Debug(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(36469) + secondValue);
                    Diagnostic_Tool.App.Log.Debug(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(36516) + thirdValue);
                    Diagnostic_Tool.App.Log.Debug(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(36569) + fourthValue);
                    // The four Adds share one try, so if one throws (duplicate key, or a null
                    // value making Replace fail) the ones after it are skipped while those before
                    // stay in the dictionary.
                    control.Dispatcher.BeginInvoke(new System.Action(() => {
                        try {
                            ecuInfo.Add(Diagnostic_Tool.App.Instance.DataLayerObj.GetDescriptionByTagName(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(36326), A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(36326)), firstValue.Replace(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(12584), ""));
                            ecuInfo.Add(Diagnostic_Tool.App.Instance.DataLayerObj.GetDescriptionByTagName(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(36345), A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(36345)), secondValue.Replace(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(12584), ""));
                            ecuInfo.Add(Diagnostic_Tool.App.Instance.DataLayerObj.GetDescriptionByTagName(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(36366), A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(36366)), thirdValue.Replace(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(12584), ""));
                            ecuInfo.Add(Diagnostic_Tool.App.Instance.DataLayerObj.GetDescriptionByTagName(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(36393), A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(36393)), fourthValue.Replace(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(12584), ""));
                        }
                        catch (System.Exception addException) {
                            Diagnostic_Tool.App.Log.DebugException(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(77719), addException);
                        }
                    })).Wait();
                }
            }
            catch (System.Exception ex) {
                Diagnostic_Tool.App.Log.ErrorException(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(36626), ex);
            }
        }
        /// <summary>
        /// Returns null when the record is missing or empty or when any step throws, and otherwise
        /// one item per snapshot entry in the same order; callers must handle null, not only an
        /// empty list.
        /// </summary>
        public static System.Collections.Generic.List<Diagnostic_Tool.Utilities.ReportFreezeFrameDataItem> GetFreezeFrameData(int recordNumber, PRIVIVANVehicle.TroubleCode troubleCode)
        {
            System.Collections.Generic.List<Diagnostic_Tool.Utilities.ReportFreezeFrameDataItem> result = null;
            try {
                System.Collections.Generic.List<PRIVIVANVehicle.FreezeFrameItem> snapshotItems = Diagnostic_Tool.App.Instance.Vehicle.ECM.GetDTCSnapshotRecord(recordNumber, troubleCode);
                Diagnostic_Tool.App.Log.Debug(snapshotItems?.ToString());
                if (snapshotItems == null || snapshotItems.Count == 0) {
                    Diagnostic_Tool.App.Log.Debug(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(55011));
                    return result;
                }
                result = new System.Collections.Generic.List<Diagnostic_Tool.Utilities.ReportFreezeFrameDataItem>(snapshotItems.Count);
                foreach (PRIVIVANVehicle.FreezeFrameItem item in snapshotItems) {
                    // Each item takes the ECM description, the looked-up name for the entry's
                    // NameTag, its description, value, default unit and the constant 1.
                    Diagnostic_Tool.Utilities.ReportFreezeFrameDataItem reportItem = new Diagnostic_Tool.Utilities.ReportFreezeFrameDataItem
                        (
                            Diagnostic_Tool.App.Instance.Vehicle.ECM.Description,
                            Diagnostic_Tool.App.Instance.DataLayerObj.GetDescriptionByTagName(item.NameTag, item.NameTag),
                            item.Description,
                            item.Value,
                            item.DefaultUnit,
                            1
                        );
                    // A null lookup result falls back to DefaultUnit, but a lookup that throws
                    // leaves units as an empty string, e.g. DefaultUnit "kPa" with a failing
                    // lookup gives Units "".
                    string units = "";
                    try {
                        units = Diagnostic_Tool.App.Instance.DataLayerObj.GetDescriptionByTagName(item.DefaultUnit, item.DefaultUnit);
                    }
                    catch {
                    }
                    if (units == null)
                        units = item.DefaultUnit;
                    reportItem.Units = units;
                    result.Add(reportItem);
                }
                return result;
            }
            catch (System.Exception ex) {
                // The exception is logged at debug level and the method falls through to return
                // null, so any partly built list is discarded.
                Diagnostic_Tool.App.Log.DebugException(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(24559), ex);
            }
            return null;
        }
    }
}
