/*
 * Builds and queries the catalogue of effects by combining effect headers (.ZD2) in the server
 * folder with the effect list in the device folder and the patch files in the patch dump folder.
 * The constructor loads the per-type download flags first and then builds ALLZDLModel, one entry
 * per model with its EffectPool objects. GetAnEffectPool, GetEffectDevice, GetTreeViewItems and
 * GetCategoryEffectPool all read that list, and GetTreeViewItems also writes isNew, IsRemove and
 * IsCompatible onto its shared EffectPool objects. Each public method rethrows failures as a plain
 * Exception with a context label. CountEffectUse keeps the original as InnerException; the others
 * append its text to the message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Media;
using SYDALIX.Framework.Common;
using SYDALIX.Core;
using SYDALIX.Core.EffectFile;
using SYDALIX.Core.PatchFile;
using SYDALIX.Core.ObjectComponent;
using SYDALIX.Framework.JsonUti;
using SYDALIX.Framework.Constant;
using SYDALIX.Core.EffectListFile;

namespace SYDALIX.Common.InterfaceCommon
{
    /// <summary>
    /// Responsible for the combination of effects
    /// </summary>
    public class Effecter
    {
        /// <summary>
        /// Device settings object, assigned only by GetTreeViewItems from
        /// DeviceProperty.Instance(), so it is null until that has run. CountEffectUse and
        /// GetNumberOfUse lock on its patchLock.
        /// </summary>
        DeviceProperty _property;

        /// <summary>
        /// Per-type download flags indexed by the effect's type folder name. They are loaded once
        /// in the constructor and read by GetEffectPool to set each EffectPool.IsDownloaded.
        /// </summary>
        private DownloadStatus _downloadStatus;
        public DownloadStatus DownloadStatus {
            get {
                return _downloadStatus;
            }
        }

        /// <summary>
        /// Catalogue built by GetEffectPool: one entry per model listed in AllZDL2.lst, each
        /// holding the EffectPool objects whose header file was found. It is a public field, so
        /// reassigning it changes what GetAnEffectPool and the other lookups see.
        /// </summary>
        public List<ALLZDLModel> ALLZDLModel = new List<ALLZDLModel>();
        public Effecter()
        {
            // Download.lst holds JSON. If it is missing or fails to parse, an empty DownloadStatus
            // is used instead so construction continues.
            string path = Path.Combine(TextConst.folderServer, "Download.lst");
            if (File.Exists(path))
            {
                try {
                    _downloadStatus = JsonUti.JsonToObject<DownloadStatus>(path);
                }catch(Exception) {
                    _downloadStatus = new DownloadStatus();
                }
            }
            else {
                _downloadStatus = new DownloadStatus();
            }
            // Must run after _downloadStatus is set, because GetEffectPool reads it for every
            // effect it builds.
            ALLZDLModel = GetEffectPool();
        }

        /// <summary>
        /// Get a list of effects from Sydalix2 Device
        /// </summary>
        /// <param name="isEnglish">Get effect comment in English</param>
        /// <param name="countUse">Show the number of patches use this effect</param>
        /// <returns>List Effect In Device</returns>
        public List<EffectRows> GetEffectDevice(bool isEnglish = false,bool countUse = false)
        {
            // Reads the device's effect list file and turns each non-zero entry into an EffectRows
            // by joining it with the matching EffectPool. The rows come back in file order,
            // category by category.
            try
            {
                string srcFileLstDevice = Path.Combine(TextConst.FolderPatchEffect, "FLST_SEQ.ZT2");
                List<EffectRows> lstEffectDevice = new List<EffectRows>();
                // Stays null unless countUse is true; it is only read inside the matching countUse
                // branches below.
                Dictionary<uint, int> countUses = null;
                if (countUse)
                {
                    // Counts every occurrence across patch files, so a patch using the same effect
                    // twice adds 2. This call needs _property to be set for its lock.
                    countUses = CountEffectUse(TextConst.folderPatchDump);
                }

                EffectListParser effectListParser = new EffectListParser();
                List<CategoryEffect> categoryEffects = effectListParser.ParserEffectList(srcFileLstDevice);
                foreach (var category in categoryEffects)
                {
                    int indexEffect = 0;
                    foreach (EffectContent effectContent in category.EffectContents)
                    {
                        EffectRows effectRows = new EffectRows();
                        // The type id is the first four bytes of TypeNum, read in the machine's
                        // byte order. A zero id marks an empty slot.
                        uint id = BitConverter.ToUInt32(effectContent.TypeNum, 0);
                        // Remove invalid effects (indexEffect still moves past them)
                        if (id == 0)
                        {
                            indexEffect++;
                            continue;
                        }

                        // Returns the first pool entry with this id across all models, or a dummy
                        // entry when none matches.
                        EffectPool effectPool = GetAnEffectPool(id);
                        // An id the device lists but the server catalogue lacks is logged with its
                        // file name. The row is then built from the pool entry returned for id 0
                        // and takes that entry's id.
                        if (effectPool.id == MidiConstants.DummyEffectID)
                        {
                            string filename = new string(effectContent.FileNameStr);
                            LogProvider.Instance.WriteLog(string.Concat("File ", filename, " is not found in server id :", id), LogLevels.Warning, 2);
                            effectPool = GetAnEffectPool(0);
                            id = effectPool.id;
                        }
                        effectRows.category = effectPool.type;
                        effectRows.EffectName = effectPool.Effectname;
                        effectRows.id = id;
                        // indexEffect tracks the position of effectContent in EffectContents, so
                        // every record it passes, added or skipped, must increment it.
                        string version = new string(category.EffectContents[indexEffect].VersionStr);
                        effectRows.version = version;
                        // A version string containing two consecutive NUL characters is shown as
                        // "0.00" instead of its raw text.
                        if (version.Contains("\0\0"))
                        {
                            effectRows.version = "0.00";
                        }
                        effectRows.ImageEffect = effectPool.ImageEffect;
                        // isEnglish only chooses the comment language; every other field of the
                        // row is filled the same way.
                        effectRows.comment = isEnglish ? effectPool.comment : effectPool.commentjp;
                        if (countUse)
                        {
                            // Effects not used by any patch are absent from the dictionary and get
                            // a use count of 0.
                            if (countUses.ContainsKey(id))
                            {
                                effectRows.Use = countUses[id];
                            }
                            else {
                                effectRows.Use = 0;
                            }
                        }
                        // IsLoaded of 0 marks the row as removed and Favorite of 1 marks it as
                        // favourite. Both flags stay false when the row's id equals the dummy id.
                        effectRows.IsRemove = category.EffectContents[indexEffect].IsLoaded == 0 && id != MidiConstants.DummyEffectID;
                        effectRows.IsDownloaded = effectPool.IsDownloaded;

                        effectRows.IsFavorite = category.EffectContents[indexEffect].Favorite == 1 && id != MidiConstants.DummyEffectID;
                        effectRows.SetImageFavorites();
                        effectRows.Color = effectPool.color;
                        effectRows.filename = new string(effectContent.FileNameStr);
                        lstEffectDevice.Add(effectRows);
                        indexEffect++;
                    }
                }
                return lstEffectDevice;    
            }catch (Exception ex)
            {
                // The inner exception's text is appended to the message rather than kept as
                // InnerException.
                throw new Exception("Get Effect Device" + ex);
            }
        }

        /// <summary>
        /// Count the number of use happens
        /// </summary>
        /// <param name="id">id number</param>
        /// <returns>number of use</returns>
        [Obsolete("GetNumberOfUse is deprecated, please use CountEffectUse instead.")]
        public int GetNumberOfUse(uint id)
        {
            // Counts patch files, not occurrences: a patch listing the id twice adds 1 here, where
            // CountEffectUse adds 2. The file pattern is TextConst.PatchFilePattern, while
            // CountEffectUse uses "*.zptc".
            try
            {
                int useNum = 0;
                DirectoryInfo dirInfo = new DirectoryInfo(TextConst.folderPatchDump);
                // Holding patchLock while the files are parsed keeps other code taking the same
                // lock out meanwhile. _property must already be set.
                lock (_property.patchLock)
                {
                    foreach (FileInfo fileInfo in dirInfo.GetFiles(TextConst.PatchFilePattern))
                    {
                        List<uint> types = GetListEffectInPatch(fileInfo.FullName);
                        if (types.Contains(id))
                        {
                            useNum++;
                        }
                    }
                }
                return useNum;
            }catch (Exception ex){
                throw new Exception("Get Number Of Use: " + ex);
            }
        }
        /// <summary>
        /// Call to parser Ptc
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns>List number of Type in ptc</returns>
        public List<uint> GetListEffectInPatch(string filePath)
        {
            // Returns the Type list parsed from one patch file header; parse errors are rethrown
            // with a label.
            try
            {
                PatchDataHdr patchDataHdr = Patch.ParserPatchFile(filePath);
                return patchDataHdr.Type;
            }
            catch (Exception ex)
            {
                throw new Exception("Get List Effect In Patch:" + ex);
            }
        }

        /// <summary>
        /// Counts the number of times Effects are used in patches
        /// </summary>
        /// <param name="filePath">the path of patch file</param>
        /// <returns>A dictionary of effects (key-value) with key=Effect ID and value=number of uses</returns>
        public Dictionary<uint, int> CountEffectUse(string filePath)
        {
            // Example: patch A lists types [5, 5, 7] and patch B lists [7], so the result is {5:
            // 2, 7: 2}. Only *.zptc files directly inside the folder are read, not subfolders.
            try
            {
                Dictionary<uint, int> useCounts = new Dictionary<uint, int>();
                // File.GetAttributes throws if the path does not exist, and an existing file that
                // is not a directory raises ArgumentException. Both end in the wrapping exception
                // below, with the original kept as InnerException.
                if (!File.GetAttributes(filePath).HasFlag(FileAttributes.Directory))
                {
                    throw new ArgumentException();
                }

                DirectoryInfo directoryInfo = new DirectoryInfo(filePath);
                lock (_property.patchLock)
                {
                    FileInfo[] files = directoryInfo.GetFiles("*.zptc");
                    foreach (var file in files)
                    {
                        List<uint> listTypes = Patch.ParserPatchFile(file.FullName).Type;
                        foreach (uint effectType in listTypes)
                        {
                            if (useCounts.ContainsKey(effectType))
                            {
                                useCounts[effectType] += 1;
                            }
                            else
                            {
                                useCounts[effectType] = 1;
                            }
                        }
                    }
                }
                return useCounts;
            }
            catch (Exception ex)
            {
                throw new Exception("Get List Effects In Patches", ex);
            }
        }

        /// <summary>
        /// Get the pool of effects from ALLZDL from server
        /// </summary>
        /// <returns>List of effects</returns>
        public List<ALLZDLModel> GetEffectPool()
        {
            // For each model in AllZDL2.lst, each listed effect type is looked up as a subfolder
            // of the server folder and its .ZD2 header is parsed into an EffectPool. Effects
            // without a usable header are skipped, so a model can end with an empty list.
            try
            {
                string allZDLFilePath = Path.Combine(TextConst.folderServer, "AllZDL2.lst");
                var jsonUtil = new JsonUti();
                AllZDLObject allZDL = jsonUtil.JsonToObject(allZDLFilePath);
                List<Model> models = allZDL.Models;
                List<EffectPool> allEffectPool = new List<EffectPool>();
                List<ALLZDLModel> modelZDLs = new List<ALLZDLModel>();
                foreach (Model model in models)
                {
                    ALLZDLModel modelZDL = new ALLZDLModel();
                    List<EffectPool> effectPools = new List<EffectPool>();

                    foreach (SYDALIX.Framework.JsonUti.Effect effect in model.Effects)
                    {
                        string pathTypeFolder = effect.Type;
                        pathTypeFolder = Path.Combine(TextConst.folderServer, pathTypeFolder);
                        if (Directory.Exists(pathTypeFolder))
                        {
                            // Only the first .ZD2 header in the type folder is used; a folder
                            // without one is left out like a missing folder.
                            string[] files = Directory.GetFiles(pathTypeFolder, "*.ZD2");// path zdl header
                            if (files.Length == 0)
                            {
                                continue;
                            }
                            // This is whichever file GetFiles lists first; the method does no
                            // sorting.
                            string pathTmp = files[0];
                            SYDALIX.Core.EffectFile.Effect effectTmp = new SYDALIX.Core.EffectFile.Effect();
                            Hashtable effectCompatibilityHash = new Hashtable();

                            ZDLFck zDLFck = effectTmp.ParserEffectFile(pathTmp, ref effectCompatibilityHash);
                            string effectType = new string(zDLFck.TypeName);
                            // The header's character fields are NUL padded. The type name and
                            // category are cut at the first NUL, e.g. "AB\0\0" gives "AB". In the
                            // comments every NUL becomes a space before trimming, so text after an
                            // inner NUL is kept. The version is kept raw, padding included.
                            effectType = effectType.Split('\0')[0].Trim();
                            string commentEn = new string(zDLFck.TextCkEnglish.Str).Replace('\0', ' ').Trim();
                            string commentJp = new string(zDLFck.TextCkJapanese.Str).Replace('\0', ' ').Trim();
                            string version = new string(zDLFck.VerStr);
                            string category = new string(zDLFck.CategoryLongStr); 
                            category = category.Split('\0')[0];
                            EffectPool effectPool = new EffectPool(category, effectType, version, commentJp);
                            effectPool.ImageEffect = LoadImage(zDLFck.IconCk.Bmp);
                            effectPool.id = zDLFck.Type;
                            effectPool.filename = pathTmp;// path zdl header in effectPools
                            effectPool.comment = commentEn;// comment in English of zld
                            effectPool.commentjp = commentJp;// comment in Japness of zdl

                            // Download state is keyed by the folder name from AllZDL2.lst, not by
                            // the type name read from the header.
                            effectPool.IsDownloaded = _downloadStatus[effect.Type];
                            // The three-argument Color.FromArgb gives a fully opaque colour.
                            effectPool.color = Color.FromArgb(zDLFck.DispColor_R, zDLFck.DispColor_G, zDLFck.DispColor_B);
                            allEffectPool.Add(effectPool);
                            effectPools.Add(effectPool);
                        }
                    }

                    // Model capability fields are copied unchanged from the JSON model; only
                    // ListEffectPools is built here. New EffectPool objects are made per model, so
                    // a type listed under two models yields two separate objects.
                    modelZDL.ModelId = model.ModelId;
                    modelZDL.ModelName = model.ModelName;
           
                    
                    modelZDL.ZDLGeneration = model.ZDLGeneration;
                    modelZDL.ZDLMaxNumOfUnit = model.ZDLMaxNumOfUnit;
                    modelZDL.ZDLSupportRegions = model.ZDLSupportRegions;
                    modelZDL.ZDLRegionLevels = model.ZDLRegionLevels;

                    modelZDL.PtcGeneration = model.PtcGeneration;
                    modelZDL.PtcMaxNumOfUnit = model.PtcMaxNumOfUnit;
                    modelZDL.PtcSupportRegions = model.PtcSupportRegions;
                    modelZDL.ListEffectPools = effectPools;
                    modelZDLs.Add(modelZDL);
                }
                return modelZDLs;    
            }catch (Exception ex)
            {
                throw new Exception("Get Effect Pool: " + ex);
            }
        }

        /// <summary>
        /// Get an effect from the effect pool with id
        /// </summary>
        /// <param name="id">id of effct</param>
        /// <returns>Effect object</returns>
        public EffectPool GetAnEffectPool(uint id)
        {
            // Linear search over every model in list order, so when two models hold the same id,
            // the earlier model's object is returned. With no match the result is
            // EffectPool.DummyEffect(id). GetEffectDevice treats a returned id equal to
            // MidiConstants.DummyEffectID as not found.
            try
            {
                EffectPool effectPool = EffectPool.DummyEffect(id);
                foreach (var item in this.ALLZDLModel)
                {
                    foreach (var effect in item.ListEffectPools)
                    {
                        if (id == effect.id)
                        {
                            return effect;
                        }
                    }
                }
                return effectPool;
            }
            catch (Exception ex)
            {
                throw new Exception("Get File Name Of Effect:" + ex);
            }
        }

        public List<ALLZDLModel> GetTreeViewItems(bool isconnect = false)
        {
            try
            {
                // This is the only place _property is set, so it must run once before
                // CountEffectUse or GetNumberOfUse can take their lock.
                _property = DeviceProperty.Instance();
                List<ALLZDLModel> mALLZDLModels = this.ALLZDLModel;
                // When disconnected, this returns the shared list itself, with whatever isNew,
                // IsRemove and IsCompatible values an earlier connected call left.
                if (!isconnect)
                {
                    return mALLZDLModels;
                }
                else
                {
                    // countUse is left false here, so this read does not touch the patch folder.
                    List<EffectRows> effectDevices = this.GetEffectDevice();

                    // lay danh sách hieu ung trong thiết bị (ZDL)
                    // xac định danh sách hiệu ứng

                    EffectCompatibility effectDevice = new EffectCompatibility();
                    // Device capabilities come from DeviceProperty; each pool entry's header
                    // supplies the other side of the comparison.
                    effectDevice.Gen = _property.ZDLSupportGen;
                    effectDevice.Lvl = _property.ZDLRegionLvl;
                    effectDevice.UseUnitNum = _property.ZDLUseUnitNum;
                    effectDevice.SupportRegion = _property.ZDLSupportRegion;
                    foreach (var modelEffectPool in mALLZDLModels)
                    {
                        foreach (var effectPool in modelEffectPool.ListEffectPools)
                        {
                            // An effect absent from the device list is marked new; one present
                            // takes its removed flag from the device row. These flags are written
                            // onto the shared EffectPool objects, so they persist for later calls
                            // and GetAnEffectPool results.
                            EffectRows effectRows = effectDevices.FirstOrDefault(x => x.id == effectPool.id);
                            if (effectRows == null)
                            {
                                effectPool.isNew = true;
                            }
                            else
                            {
                                effectPool.isNew = false;
                                effectPool.IsRemove = effectRows.IsRemove;
                            }
                            SYDALIX.Core.EffectFile.Effect effectFile = new SYDALIX.Core.EffectFile.Effect();
                            Hashtable effectCompatibilityHash = new Hashtable();
                            // The header is parsed again from the path stored by GetEffectPool. If
                            // the parser returns null, IsCompatible keeps its previous value.
                            ZDLFck zDLFck = effectFile.ParserEffectFile(effectPool.filename, ref effectCompatibilityHash);
                            if (zDLFck != null)
                            {
                                EffectCompatibility effectZdl = new EffectCompatibility();
                                effectZdl.Gen = zDLFck.Gen;
                                effectZdl.Lvl = zDLFck.Lvl;
                                effectZdl.UseUnitNum = zDLFck.UseUnitNum;
                                effectZdl.SupportRegion = zDLFck.SupportRegion;
                                effectPool.IsCompatible = IsEffectCompatibility(effectDevice, effectZdl);
                            }
                        }
                    }
                }
                return mALLZDLModels;
            }catch (Exception ex)
            {
                throw new Exception("Get Tree View Items: " + ex);
            }
        }

        /// <summary>
        /// Checks four things in order. The generation masks must share a bit, and the region masks
        /// must share a bit. At least one shared region must have a device level at least the
        /// header's level. Finally, the device's unit count must be at least the header's. Example:
        /// device regions 0b101 and header regions 0b110 share only 0b100, so only Lvl[2] is
        /// compared.
        /// </summary>
        private bool IsEffectCompatibility(EffectCompatibility fromDevice, EffectCompatibility fromZdl)
        {
            try
            {
                // Gen
                if ((fromDevice.Gen & fromZdl.Gen) == 0)
                {
                    return false;
                }

                // Region
                UInt64 region = fromDevice.SupportRegion & fromZdl.SupportRegion;
                if (region == 0)
                {
                    return false;
                }

                //Lv1,Lv2,Lv3

                // RegionLvl
                bool levelMet = false;
                // Walks the shared region mask from its lowest bit, with i as both the bit index
                // and the Lvl index. It stops at the first shared region whose level is met, so
                // both Lvl arrays need an element for every set bit.
                for (int i = 0; region > 0; i++, region >>= 1)
                {
                    if (region % 2 != 0)
                    {
                        if (fromDevice.Lvl[i] >= fromZdl.Lvl[i])
                        {
                            levelMet = true;
                            break;
                        }
                    }
                }
                // The unit count is only checked once some region level has matched.
                if (levelMet)
                {
                    //UnitUse
                    return fromDevice.UseUnitNum >= fromZdl.UseUnitNum;
                }
                else
                {
                    return false;
                }
            }catch (Exception ex)
            {
                throw new Exception("Is Effect Compatibility: " + ex);
            }
        }
        /// <summary>
        /// Returns null, not an empty list, when no model has this id. Otherwise the distinct type
        /// values are ordered by the smallest effect id carrying each. For example, ids 1 (type
        /// "B"), 2 ("A") and 3 ("B") give ["B", "A"], because Distinct keeps first occurrences.
        /// </summary>
        public List<string> GetCategoryEffectPool(string modelID)
        {
            try
            {
                List<string> effectPoolsInCat = null;
                ALLZDLModel modelZDL = ALLZDLModel.FirstOrDefault(x => x.ModelId.Equals(modelID));
                if (modelZDL != null)
                {
                    effectPoolsInCat = modelZDL.ListEffectPools.OrderBy(effect => effect.id).Select(effect => effect.type).Distinct().ToList();
                }
                return effectPoolsInCat;
            }catch (Exception ex)
            {
                throw new Exception("Get Category Effect Pool: " + ex);
            }
        }
        private BitmapImage LoadImage(byte[] imageData)
        {
            try
            {
                // Null or empty icon data gives a null image, so an EffectPool can have no icon.
                if (imageData == null || imageData.Length == 0)
                {
                    return null;
                }
                var image = new BitmapImage();
            
                using (var mem = new MemoryStream(imageData))
                {
                    mem.Position = 0;
                    System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(mem);
                    System.Drawing.Color maskColor = System.Drawing.Color.White; 
                    // Order matters: white pixels become transparent first, then opaque pure black
                    // pixels are painted white. Swapping the steps would make those new white
                    // pixels transparent too. Only exact black matches, since ToArgb compares
                    // alpha and all three colour channels.
                    bitmap.MakeTransparent(maskColor);
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        for (int x = 0; x < bitmap.Width; x++)
                        {
                            System.Drawing.Color pixelColor = bitmap.GetPixel(x, y);
                            if (pixelColor.ToArgb() == System.Drawing.Color.Black.ToArgb())
                            {
                                bitmap.SetPixel(x, y, System.Drawing.Color.White);
                            }
                        }
                    }
                    MemoryStream temp = new MemoryStream();
                    // Saving as PNG keeps the transparency when the pixels are handed to the WPF
                    // BitmapImage.
                    bitmap.Save(temp, System.Drawing.Imaging.ImageFormat.Png);
                    bitmap.Dispose();
                    image.BeginInit();
                    image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                    // OnLoad makes EndInit decode the whole stream at once, so the image no longer
                    // needs the stream afterwards.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.UriSource = null;
                    image.StreamSource = temp;
                    image.EndInit();
                }

                // Freezing makes the image read-only, so threads other than the one that created
                // it can use it.
                image.Freeze();
                return image;
            }catch (Exception ex)
            {
                throw new Exception("Load Image: " + ex);
            }
        }

        /// <summary>
        /// Re-reads and parses the device list file on every call. Unlike GetEffectDevice it does
        /// not skip zero ids, so passing 0 returns true when any entry has an all-zero TypeNum.
        /// </summary>
        public bool IsEffectOnDevice(uint id)
        {
            try
            {
                Boolean result = false;
                string srcFileLstDevice = Path.Combine(TextConst.FolderPatchEffect, "FLST_SEQ.ZT2");
                EffectListParser effectListParser = new EffectListParser();
                List<CategoryEffect> categoryEffects = effectListParser.ParserEffectList(srcFileLstDevice);
                foreach (var category in categoryEffects)
                {
                    foreach (var effectContent in category.EffectContents)
                    {
                        uint typeCurrent = BitConverter.ToUInt32(effectContent.TypeNum, 0);

                        if (typeCurrent == id)
                        {
                            result = true;
                            // This break only leaves the current category; the result check below
                            // then ends the outer loop.
                            break;
                        }
                    }
                    if (result)
                    {
                        break;
                    }
                }
                return result;
            }catch (Exception ex)
            {
                throw new Exception("Get Effect Device: " + ex);
            }
        }
    }
}
