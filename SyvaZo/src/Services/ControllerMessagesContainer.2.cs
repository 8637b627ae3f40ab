/*
 * Keeps the controller's message definitions, indexed by mnemonic and by CAN code, in two parallel
 * sets of collections: a default set built from an embedded resource and a second set loaded from
 * a file on request. The constructor writes the resource to a temporary file and parses it into
 * the default set, and any error there is rethrown as InvalidDataException. The _IsDefaults flag
 * picks which set every public property returns, so reads, parsing in InitContainerInternal and
 * Clear all act on whichever set the flag selects at that moment. A failed or cleared file load
 * leaves the flag on the defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SyvaZo.InternalServices;

namespace SyvaZo.Services
{
    public class ControllerMessagesContainer
    {
        public ControllerMessagesContainer()
        {
            // XmlHandler is given a path, so the embedded text is written to a temporary file
            // first; the finally block deletes it whether parsing succeeds or not, and delete
            // errors are ignored.
            var tempFile = Path.GetTempFileName();
            try
            {
                using (var sw = new StreamWriter(tempFile))
                    sw.Write(Resource1.ControllerMessagesList);
                // Must be set before parsing so the properties used inside InitContainerInternal
                // route the data into the default collections.
                this._IsDefaults = true;
                InitErr = this.InitContainerInternal(tempFile);
            }
            catch (Exception e)
            {
                InitErr = $"Failed initializing default messages file {tempFile}\nEx: {e.Message}";
            }
            finally
            {
                try { File.Delete(tempFile); } catch { /* */ }
            }
            if (!String.IsNullOrEmpty(InitErr))
                throw new InvalidDataException($"{InitErr}\nPlease contact API provider for support.");
        }

        /// <summary>
        /// Reflects only the set the flag currently selects; after a failed file load that is the
        /// default set.
        /// </summary>
        public bool IsInitialized => AllMnemonicsHashLow.Count > 0;

        public string InitErr { get; private set; } = "";

        /// <summary>
        /// True selects the default collections and false the file-loaded ones; every public
        /// collection property below switches on it.
        /// </summary>
        private bool _IsDefaults;

        public HashSet<string> AllMnemonicsHashLow => this._IsDefaults ?
                                                                        this._DefaultAllMnemonicsHashLow :
                                                                        this._AllMnemonicsHashLow;
        public Dictionary<string, MessageData> MnemonicToData => this._IsDefaults ?
                                                                       this._DefaultMnemonicToData :
                                                                       this._MnemonicToData;
        public Dictionary<string, MessageData> MnemonicAsIsToData => this._IsDefaults ?
                                                                               this._DefaultMnemonicAsIsToData :
                                                                               this._MnemonicAsIsToData;
        public Dictionary<int, MessageData> CanCodeToData => this._IsDefaults ?
                                                                       this._DefaultCanCodeToData :
                                                                       this._CanCodeToData;
        public List<string> AllMnemonics => this._IsDefaults ?
                                                           this._DefaultAllMnemonicsAsIs :
                                                           this._AllMnemonicsAsIs;
        public List<MessageCategory> CategoriesList => this._IsDefaults ?
                                                                     this._DefaultCategoriesList :
                                                                     this._CategoriesList;

        private readonly Dictionary<string, MessageData> _MnemonicToData = new Dictionary<string, MessageData>();
        private readonly Dictionary<string, MessageData> _MnemonicAsIsToData = new Dictionary<string, MessageData>();
        private readonly Dictionary<int, MessageData> _CanCodeToData = new Dictionary<int, MessageData>();
        private readonly List<string> _AllMnemonicsAsIs = new List<string>();
        private readonly HashSet<string> _AllMnemonicsHashLow = new HashSet<string>();
        private readonly List<MessageCategory> _CategoriesList = new List<MessageCategory>();

        private readonly Dictionary<string, MessageData> _DefaultMnemonicToData = new Dictionary<string, MessageData>();
        private readonly Dictionary<string, MessageData> _DefaultMnemonicAsIsToData = new Dictionary<string, MessageData>();
        private readonly Dictionary<int, MessageData> _DefaultCanCodeToData = new Dictionary<int, MessageData>();
        private readonly List<string> _DefaultAllMnemonicsAsIs = new List<string>();
        private readonly HashSet<string> _DefaultAllMnemonicsHashLow = new HashSet<string>();
        private readonly List<MessageCategory> _DefaultCategoriesList = new List<MessageCategory>();

        /// <summary>
        /// Lookup is case-insensitive because MnemonicToData keys are stored upper-cased. It
        /// returns null rather than throwing when the container is not initialized, when the
        /// mnemonic is null or when it is unknown.
        /// </summary>
        public MessageData GetDataFromMnemonic(string mnemonic)
        {
            if (!this.IsInitialized || mnemonic == null)
                return null;
            mnemonic = mnemonic.ToUpper();
            if (!this.MnemonicToData.ContainsKey(mnemonic))
                return null;
            return this.MnemonicToData[mnemonic];
        }

        public void SetToUseDefaults()
        {
            this._IsDefaults = true;
        }

        /// <summary>
        /// Clears the file-loaded set, then points the flag at it so parsing fills it. On failure
        /// InitContainerInternal clears again and the flag ends on the defaults. Returns an empty
        /// string on success, or the error text.
        /// </summary>
        public string InitContainerFromFile(string aboutFile)
        {
            Clear();
            this._IsDefaults = false;
            return InitContainerInternal(aboutFile);
        }

        /// <summary>
        /// The flag is set to false only so the getters reach the file-loaded collections; the
        /// default set is not cleared here. The flag always ends true, so after Clear reads fall
        /// back to the defaults.
        /// </summary>
        public void Clear()
        {
            this._IsDefaults = false;
            MnemonicToData.Clear();
            MnemonicAsIsToData.Clear();
            CanCodeToData.Clear();
            AllMnemonics.Clear();
            AllMnemonicsHashLow.Clear();
            CategoriesList.Clear();
            this._IsDefaults = true;
        }

        /// <summary>
        /// Parses each Message node into MessageData and indexes it five ways, then builds
        /// categories. Categories are read second because they resolve member CAN codes through the
        /// CanCodeToData filled by the first pass.
        /// </summary>
        private string InitContainerInternal(string aboutFile)
        {
            try
            {
                var xmlHndl = new XmlHandler(aboutFile);
                var list = xmlHndl.ReadSubNodesTextNodes("ControllerCommand/MessagesList/Message");
                var messageDatas = new List<MessageData>();
                foreach (var tnd in list)
                {
                    var messageData = new MessageData(tnd);
                    messageDatas.Add(messageData);
                    // Entries whose mnemonic contains this marker are parsed but not indexed, and
                    // they bypass the duplicate checks.
                    if (messageData.Mnemonic.Contains("ZZZZZZZZZZZZZ"))
                        continue;

                    // Duplicates are caught case-insensitively through the lower-cased set, so
                    // "Abc" and "ABC" collide. A repeated CAN code also aborts the whole load
                    // before any collection receives the entry.
                    var mhash = messageData.Mnemonic.ToLower();
                    if (AllMnemonicsHashLow.Contains(mhash))
                        throw new Exception($"Duplicated mnemonic in About data: '{messageData.Mnemonic}'");
                    if (CanCodeToData.ContainsKey(messageData.CANCode))
                        throw new Exception(String.Format("Duplicated CAN code in About data: '{0}'", messageData.CANCode));

                    AllMnemonics.Add(messageData.Mnemonic);
                    AllMnemonicsHashLow.Add(mhash);
                    CanCodeToData.Add(messageData.CANCode, messageData);
                    MnemonicToData.Add(messageData.Mnemonic.ToUpper(), messageData);
                    MnemonicAsIsToData.Add(messageData.Mnemonic, messageData);
                }
                if (AllMnemonics.Count == 0)
                    throw new Exception("Empty About file!");

                // Only the mnemonic list is sorted, using the default string comparer.
                AllMnemonics.Sort();
                var cList = xmlHndl.ReadSubNodesTextNodes("ControllerCommand/ControllerCommandCategoriesList/Category");
                foreach (var c in cList)
                {
                    CategoriesList.Add(new MessageCategory(c, CanCodeToData));
                }

                InitErr = "";
            }
            catch (Exception e)
            {
                // Any failure, including a non-numeric field rejected by int.Parse, empties the
                // file-loaded collections and leaves the flag on the defaults. The exception text
                // becomes the return value.
                Clear();

                InitErr = e.Message;
            }
            return InitErr;
        }

        private void CheckAmbiguity()
        {
            var potentialAmb = "";
            var chars = new List<char> { 'P' };
            for (int i = 0; i < 12; i++)
            {
                chars.Add((char)('A' + i));
            }
            var potents = new HashSet<string>();
            foreach (var mn in AllMnemonics)
            {
                foreach (var c in chars)
                {
                    try
                    {
                        potents.Add($"{c}{mn}");
                    }
                    catch
                    {
                        potentialAmb += $"{c}{mn}\n";
                    }
                }
            }
        }


        // Category
        public class MessageCategory
        {
            public string CategoryName { get; }
            public List<string> MessagesList { get; } = new List<string>();

            public MessageCategory(string categoryName, List<string> messagesList)
            {
                CategoryName = categoryName;
                MessagesList = messagesList;
            }
            /// <summary>
            /// Members are stored as mnemonics in XML order. A CAN code missing from the dictionary
            /// is dropped without error, while a non-numeric code throws from int.Parse.
            /// </summary>
            internal MessageCategory(List<XmlHandler.TextNodeData> dataList, Dictionary<int, MessageData> canToData)
            {
                foreach (var t in dataList)
                {
                    if (t.NodeName == "CategoryName")
                        CategoryName = t.NodeText;
                    else if (t.NodeName == "CategoryMemberCanCode")
                    {
                        int can = int.Parse(t.NodeText);
                        if (canToData.ContainsKey(can))
                            MessagesList.Add(canToData[can].Mnemonic);
                    }
                }
            }
            public override string ToString()
            {
                return CategoryName;
            }
        }
    }
}
