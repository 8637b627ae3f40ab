/*
 * Holds the controller's command catalog. Each command's MessageData is indexed by exact mnemonic,
 * by upper-cased mnemonic and by CAN code, with a sorted mnemonic list and categories resolved
 * from CAN codes. There are two full sets of these tables: one filled from the embedded XML at
 * construction, and one filled by InitContainerFromFile. _IsDefaults decides which set every
 * public view, load and clear acts on. User units are read from or written to the controller
 * through a UserUnitsAdapter and then attached to each MessageData by CAN code, so the catalog
 * must be loaded first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SyvaZo.Services.UserUnits;
using SyvaZo.Shared;

namespace SyvaZo.Services
{
    public class ControllerMessagesContainer
    {
        public class MessageCategory
        {
            public string CategoryName { get; }
            public List<string> MessagesList { get; } = new List<string>();

            /// <summary>
            /// The given list replaces the empty one created by the initializer, so the caller's
            /// list is held rather than copied.
            /// </summary>
            public MessageCategory(string categoryName, List<string> messagesList)
            {
                CategoryName = categoryName;
                MessagesList = messagesList;
            }

            /// <summary>
            /// Reads the category's text nodes in order and maps member CAN codes to mnemonics
            /// through canToData, so it must run after the messages are indexed. Codes missing from
            /// that table are dropped without error. A non-numeric code makes int.Parse throw, and
            /// that fails the whole load.
            /// </summary>
            internal MessageCategory(List<XmlHandler.TextNodeData> dataList, Dictionary<int, MessageData> canToData)
            {
                foreach (var data in dataList)
                {
                    switch (data.NodeName)
                    {
                        case "CategoryName":
                            CategoryName = data.NodeText;
                            break;

                        case "CategoryMemberCanCode":
                            int canCode = int.Parse(data.NodeText);
                            if (canToData.ContainsKey(canCode))
                                MessagesList.Add(canToData[canCode].Mnemonic);
                            break;
                    }
                }
            }

            public override string ToString() => CategoryName;
        } //class MessageCategory


        /// <summary>
        /// Keyed by the upper-cased mnemonic, so GetDataFromMnemonic ignores case; the as-is table
        /// keeps the XML's spelling.
        /// </summary>
        private readonly Dictionary<string, MessageData> _MnemonicUpToData = new Dictionary<string, MessageData>();
        private readonly Dictionary<string, MessageData> _MnemonicAsIsToData = new Dictionary<string, MessageData>();
        private readonly Dictionary<int, MessageData> _CanCodeToData = new Dictionary<int, MessageData>();
        private readonly List<string> _AllMnemonicsAsIs = new List<string>();
        private readonly List<MessageCategory> _CategoriesList = new List<MessageCategory>();

        /// <summary>
        /// The default set, filled from the embedded XML; the fields above are filled only by
        /// InitContainerFromFile.
        /// </summary>
        private readonly Dictionary<string, MessageData> _DefaultMnemonicUpToData = new Dictionary<string, MessageData>();
        private readonly Dictionary<string, MessageData> _DefaultMnemonicAsIsToData = new Dictionary<string, MessageData>();
        private readonly Dictionary<int, MessageData> _DefaultCanCodeToData = new Dictionary<int, MessageData>();
        private readonly List<string> _DefaultAllMnemonicsAsIs = new List<string>();
        private readonly List<MessageCategory> _DefaultCategoriesList = new List<MessageCategory>();

        /// <summary>
        /// The constructor sets it true. Clear drops it only for the moment it needs, so
        /// InitContainerFromFile is the only lasting switch to the file-loaded set.
        /// </summary>
        private bool _IsDefaults;

        public string InitErr { get; private set; } = "";
        /// <summary>
        /// Reflects only the selected set, so it reads false after switching to a set that was
        /// never loaded.
        /// </summary>
        public bool IsInitialized => MnemonicAsIsToData.Count > 0;

        public Dictionary<string, MessageData> MnemonicAsIsToData => _IsDefaults ? _DefaultMnemonicAsIsToData : _MnemonicAsIsToData;
        public Dictionary<int, MessageData> CanCodeToData => _IsDefaults ? _DefaultCanCodeToData : _CanCodeToData;
        public List<string> AllMnemonics => _IsDefaults ? _DefaultAllMnemonicsAsIs : _AllMnemonicsAsIs;
        public List<MessageCategory> CategoriesList => _IsDefaults ? _DefaultCategoriesList : _CategoriesList;
        internal Dictionary<string, MessageData> MnemonicUpToData => _IsDefaults ? _DefaultMnemonicUpToData : _MnemonicUpToData;

        #region user units
        private readonly UserUnitsAdapter _UserUnits = new UserUnitsAdapter();
        public bool UserUnitsSupported => _UserUnits.UserUnitsSupported;

        public int MaxUserUnitNameLen(UUGroups g)
        {
            // The key is the group's name followed by UnitUnits, upper-cased; the result is that
            // command's MaxArrayIndex, or 0 when no such command is loaded.
            if(!MnemonicUpToData.TryGetValue((g.ToString() + "UnitUnits").ToUpper(), out var data))
                return 0;
            return data.MaxArrayIndex;
        }

        internal bool ApplyUserUnits
        {
            get => _UserUnits.ApplyUserUnits;
            set => _UserUnits.ApplyUserUnits = value;
        }

        public UserUnitGroup TryGetUserUnitsGroup(UUGroups group) => 
            _UserUnits.TryGetGroup(group);

        internal UserUnitAxis TryGetUserUnitAxis(char axis, int canCode) => 
            _UserUnits.TryResolve(axis, canCode);

        public UUErrors TrySetUnitsSync(CommAPI api, UUGroups group, char axis, string uuName, double uuFactor)
        {
            // Units on the MessageData objects are refreshed only when the controller accepts the
            // change, so a failed set leaves them as they were.
            if (!UserUnitsSupported)
                return UUErrors.Unsupported;

            var res = _UserUnits.SetUnitsSync(api, group, axis, uuName, uuFactor);

            // set user units to data containers
            if (res == UUErrors.Success)
                RefreshMessageDataUserUnits();

            return res;
        }
		#endregion

        /// <summary>
        /// Case-insensitive: "identity" and "IDENTITY" resolve to the same entry. A null mnemonic
        /// or an unloaded selected set returns null rather than throwing.
        /// </summary>
        public MessageData GetDataFromMnemonic(string mnemonic) => 
            IsInitialized && mnemonic != null &&  MnemonicUpToData.TryGetValue(mnemonic.ToUpper(), out var data) ? data : null;

        public bool Contains(string mnemonic) => GetDataFromMnemonic(mnemonic) != null;

        public ControllerMessagesContainer()
        {
            // because it is not possible to read embedded xml from dll, copy content to the file and read it
            string filePath = Path.GetTempFileName();
            try
            {
                using (var writer = new StreamWriter(filePath))
                    writer.Write(Resource1.ControllerMessagesList);

                // Defaults are selected before loading so that InitContainerInternal fills the
                // default set.
                _IsDefaults = true;
                InitErr = InitContainerInternal(filePath);
            }
            catch (Exception ex)
            {
                InitErr = $"Failed initializing default messages file {filePath}\nEx: {ex.Message}";
            }
            finally
            {
                try
                {
                    // The temporary file is deleted whether or not the load worked, and a failed
                    // delete is ignored so it does not replace the load result.
                    File.Delete(filePath);
                }
                catch { }
            }

            // A load error surfaces here as InvalidDataException, so a constructed container
            // always has a non-empty default catalog.
            if(!string.IsNullOrEmpty(InitErr))
                throw new InvalidDataException(InitErr + "\nPlease contact API provider for support.");
        }

        /// <summary>
        /// Switches back without emptying the file-loaded set, which stays in memory but is no
        /// longer exposed.
        /// </summary>
        public void SetToUseDefaults()
        {
            _IsDefaults = true;
        }

        /// <summary>
        /// Returns an empty string on success or the error text. On failure the file-loaded set is
        /// emptied and the defaults are selected again.
        /// </summary>
        public string InitContainerFromFile(string aboutFile)
        {
            Clear();
            _IsDefaults = false;
            return InitContainerInternal(aboutFile);
        }

        internal void Clear()
        {
            // User units are cleared on whichever set was selected. The flag is then dropped so
            // that only the file-loaded tables are emptied, and set again so the defaults are
            // exposed afterwards.
            ClearUserUnits();

            _IsDefaults = false;
            MnemonicUpToData.Clear();
            MnemonicAsIsToData.Clear();
            CanCodeToData.Clear();
            AllMnemonics.Clear();
            CategoriesList.Clear();
            _IsDefaults = true;
        }

        internal ConnectResult ReadUserUnitsSync(CommAPI api)
        {
            // Any refresh failure clears all units, but only a duplicated parameter is reported;
            // every other failure still returns Success.
            var uuErr = _UserUnits.RefreshSync(api);

            // fix user units on data containers
            if (uuErr == UUErrors.Success)
                RefreshMessageDataUserUnits();
            else
                ClearUserUnits();

            return uuErr == UUErrors.FW_FaultDuplicatedParameter ? ConnectResult.DuplicateUserUnit : ConnectResult.Success;
        }

        private void RefreshMessageDataUserUnits()
        {
            // Only the selected set is updated, each entry receiving the group looked up by its
            // own CAN code.
            foreach (var kv in MnemonicAsIsToData)
                kv.Value.UserUnits = _UserUnits.TryGetGroupCopy(kv.Value.CANCode);
        }

        private void ClearUserUnits()
        {
            _UserUnits.Clear();
            foreach (var kv in MnemonicAsIsToData)
                kv.Value.UserUnits = null; // clear the units for data containers
        }

        /// <summary>
        /// Returns "" on success or the exception text; any failure empties the file-loaded set
        /// through Clear and leaves the defaults selected.
        /// </summary>
        private string InitContainerInternal(string aboutFile)
        {
            try
            {
                XmlHandler aboutXmlHandler = new XmlHandler(aboutFile);

                // Messages list
                var messageDataList = aboutXmlHandler.ReadSubNodesTextNodes("ControllerCommand/MessagesList/Message");
                var msgDataList = new List<MessageData>();

                foreach (var msgData in messageDataList)
                {
                    var messageData = new MessageData(msgData);
                    msgDataList.Add(messageData);
                    // Entries whose mnemonic contains this marker are parsed but not indexed, so
                    // they take part in neither the duplicate checks nor the lookups.
                    if (messageData.Mnemonic.Contains("ZZZZZZZZZZZZZ"))
                        continue;

                    // Duplicates are checked on exact spelling. Two mnemonics that differ only by
                    // case pass here, but the upper-cased Add below then throws ArgumentException,
                    // and its message becomes InitErr.
                    if (MnemonicAsIsToData.ContainsKey(messageData.Mnemonic))
                        throw new Exception($"Duplicated mnemonic in About data: '{messageData.Mnemonic}'");

                    if (CanCodeToData.ContainsKey(messageData.CANCode))
                        throw new Exception($"Duplicated CAN code in About data: '{messageData.CANCode}'");

                    AllMnemonics.Add(messageData.Mnemonic);
                    MnemonicAsIsToData.Add(messageData.Mnemonic, messageData);
                    MnemonicUpToData.Add(messageData.Mnemonic.ToUpper(), messageData);
                    CanCodeToData.Add(messageData.CANCode, messageData);
                }

                // An XML with no indexable message fails the load.
                if (AllMnemonics.Count == 0)
                    throw new Exception("Empty About file!");

                // better to keep sorted items
                AllMnemonics.Sort();

                // Categories list
                var categoryDataList = aboutXmlHandler.ReadSubNodesTextNodes("ControllerCommand/ControllerCommandCategoriesList/Category");

                // Categories are read only after every message is indexed, because their members
                // are resolved by CAN code.
                foreach (var data in categoryDataList)
                {
                    var category = new MessageCategory(data, CanCodeToData);
                    CategoriesList.Add(category);
                }

                InitErr = "";
            }
            catch (Exception ex)
            {
                Clear();
                InitErr = ex.Message;
            }

            return InitErr;
        }

        private void CheckAmbiguity()
        {
            string error = "";

            // check ambiguity
            // not allowed doubling (case insensitive) of the controller mnemonics 
            // with axis, like axes has to be different
            // For example, we can't get to about foolist members: "cDCL" and "DCL".

            List<char> allAxis = new List<char>() { 'P' };
            // The axis letters are 'P' plus the letters AACommAxisHelper.ToAxis gives for 0 to
            // 11.
            for (int i = 0; i < 12; i++)
                allAxis.Add(AACommAxisHelper.ToAxis(i));

            HashSet<string> dbg_allStrings = new HashSet<string>();
            foreach (var mnem in AllMnemonics)
            {
                foreach (var axis in allAxis)
                {
                    try
                    {
                        dbg_allStrings.Add($"{axis}{mnem}");
                    }
                    catch
                    {
                        error = error + $"{axis}{mnem}\n";
                    }
                }
            }
        }
    } // class ControllerMessagesContainer
} // namespace SyvaZo.Services
