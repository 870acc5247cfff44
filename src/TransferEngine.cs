/*
 * Compares the RAPID tasks, modules and HOME files of two endpoints and copies the selected ones
 * from one endpoint to the other. Create builds both endpoints from factories keyed by the
 * relation's endpoint types. BuildSpecification reads both sides into a tree of TransferElement
 * nodes, parsing module text into data and routine declarations. Analyze then walks that tree for
 * one direction, sets an Action on each node and computes spliced text for modules that change.
 * Transfer writes those actions to the target endpoint inside its write transaction. The
 * relation's ExcludedUrls list is shared state: the build adds default entries to it, and checkbox
 * states are read from it by URL and by URL prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using RobotStudio.API.Internal;
using ABB.Robotics.RobotStudio.UI;
using System.Collections;
using System.Windows;
using System.ComponentModel;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.DifferenceEngine;
using RobotStudio.Services.Rapid.Language;
using ActiproSoftware.Text.Parsing;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Systems;
using RobotStudio.Services.RobApi.Internal;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Diagnostics;

namespace ValleTia.Transfer
{
    public class TransferEngine : IDisposable
    {
        /// <summary>
        /// Shared by all engines; maps an endpoint type string from the relation to a factory. The
        /// static constructor fills it and RegisterEndpointFactory adds to it; Dictionary.Add
        /// throws ArgumentException for a key that is already present, so the three built-in keys
        /// cannot be registered again.
        /// </summary>
        static Dictionary<string, Func<ITransferEndpoint>> _endpointFactories;

        /// <summary>
        /// Supplies the endpoint references, per-URL comments and the ExcludedUrls list.
        /// BuildSpecification writes default exclusions into that list, so building the tree
        /// changes the relation as a side effect.
        /// </summary>
        TransferRelation _relation;

        /// <summary>
        /// Set by Init from the relation's first endpoint. Everywhere below this side is the
        /// master: it feeds ExistsInMaster and MasterModuleText, and MasterToSlave copies from it.
        /// </summary>
        public ITransferEndpoint FirstEndPoint { get; private set; }
        public ITransferEndpoint SecondEndPoint { get; private set; }

        static TransferEngine()
        {
            _endpointFactories = new Dictionary<string, Func<ITransferEndpoint>>();
            // The VC and RC keys build the same controller endpoint type; only the Backup key
            // builds a different one.
            RegisterEndpointFactory("VC", () => { return new TransferControllerEndpoint(); });
            RegisterEndpointFactory("RC", () => { return new TransferControllerEndpoint(); });
            RegisterEndpointFactory("Backup", () => { return new TransferBackupEndpoint(); });
        }

        /// <summary>
        /// Private, so instances come only from Create, which also runs the async Init that a
        /// constructor cannot await.
        /// </summary>
        TransferEngine(TransferRelation relation)
        {
            _relation = relation;
        }

        /// <summary>
        /// Looks up each endpoint's type in the factory map, which throws KeyNotFoundException for
        /// an unregistered type. The first endpoint is fully initialized before the second starts,
        /// and each receives its Id from the relation.
        /// </summary>
        async Task Init()
        {
            FirstEndPoint = _endpointFactories[_relation.FirstEndPoint.Type]();
            SecondEndPoint = _endpointFactories[_relation.SecondEndPoint.Type]();
            
            await FirstEndPoint.Initialize(_relation.FirstEndPoint.Id);
            await SecondEndPoint.Initialize(_relation.SecondEndPoint.Id);
        }

        /// <summary>
        /// Disposes only those endpoints that implement IDisposable; the relation is left
        /// untouched.
        /// </summary>
        public void Dispose()
        {
            var firstDisposable = FirstEndPoint as IDisposable;
            if (firstDisposable != null)
                firstDisposable.Dispose();
            var secondDisposable = SecondEndPoint as IDisposable;
            if (secondDisposable != null)
                secondDisposable.Dispose();
        }

        public static async Task<TransferEngine> Create(TransferRelation relation)
        {
            var engine = new TransferEngine(relation);
            await engine.Init();
            return engine;
        }

        /// <summary>
        /// Adds to the static map that every later Init reads, so a type must be registered before
        /// Create runs for a relation that names it.
        /// </summary>
        public static void RegisterEndpointFactory(string endPointTypeId, Func<ITransferEndpoint> endpointFactory)
        {
            _endpointFactories.Add(endPointTypeId, endpointFactory);
        }

        // build the transfer specification, i.e. do a diff of the two endpoint
        public async Task BuildSpecification(TransferElement root, CancellationToken ct, IEnumerable<string> expandedUrls)
        {
            // Collects, ignoring case, the data type of every declaration parsed within one task.
            // CreateModuleElem fills it and CreateTypesElem turns it into the #Types node, so it
            // is cleared for each task and again before HOME.
            var ddTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // On cancellation the method returns at once, and root keeps whatever nodes were
            // already added.
            var masterTasks = await FirstEndPoint.GetChildren("/RAPID");
            if (ct.IsCancellationRequested)
                return;

            var slaveTasks = await SecondEndPoint.GetChildren("/RAPID");
            if (ct.IsCancellationRequested)
                return;

            // Only tasks that exist on both endpoints are compared. Intersect here uses the
            // default case-sensitive comparer, so T_ROB1 on one side and t_rob1 on the other do
            // not match.
            foreach (var taskUrl in masterTasks.Intersect(slaveTasks))
            {
                ddTypes.Clear();

                var fullTaskUrl = "/RAPID/" + taskUrl;
                if (!_relation.ExcludedUrls.Contains(fullTaskUrl + "/#DEFAULT", StringComparer.OrdinalIgnoreCase)) // check if we have processed this task before
                {
                    // The #DEFAULT entry is a marker stored together with the defaults, so the
                    // defaults are added only once per task. A later build finds the marker and
                    // leaves any user change to BASE, tooldata or wobjdata as it is.
                    _relation.ExcludedUrls.Add(fullTaskUrl + "/#DEFAULT");
                    _relation.ExcludedUrls.Add(fullTaskUrl + "/BASE");
                    _relation.ExcludedUrls.Add(fullTaskUrl + "/#DATATYPES/tooldata");
                    _relation.ExcludedUrls.Add(fullTaskUrl + "/#DATATYPES/wobjdata");
                }

                // A task node marks both existence flags true because only intersected tasks reach
                // this point. IsChecked comes from IsExcluded, so the task is unchecked when its
                // own URL or an ancestor URL is listed.
                var taskElem = new TransferElement()
                {
                    Image = GUISupport.TreeImageHelper.GetImage("RapidTask"),
                    StartExpanded = true,
                    ExistsInMaster = true,
                    ExistsInSlave = true,
                    Text = taskUrl,
                    Type = TransferElementType.Task,
                    Url = fullTaskUrl,
                    Comment = _relation.GetComment(fullTaskUrl),
                    CheckBoxVisibility = Visibility.Visible,
                    IsChecked = !IsExcluded(fullTaskUrl)
                };
                root.Children.Add(taskElem);

                var masterModulesAndPrograms = await FirstEndPoint.GetChildren(fullTaskUrl);
                // LINKEDM entries are removed from both lists, ignoring case, so they never become
                // module nodes.
                var modules1 = masterModulesAndPrograms.Where(m => !m.Equals("LINKEDM", StringComparison.OrdinalIgnoreCase)).ToArray();
                if (ct.IsCancellationRequested)
                    return;
                var slaveModulesAndPrograms = await SecondEndPoint.GetChildren(fullTaskUrl);
                var modules2 = slaveModulesAndPrograms.Where(m => !m.Equals("LINKEDM", StringComparison.OrdinalIgnoreCase)).ToArray();
                if (ct.IsCancellationRequested)
                    return;

                // Union keeps modules found on either side. Contains on the filtered arrays gives
                // the two existence flags, so a module found only on the slave becomes a node with
                // ExistsInMaster false.
                foreach (var moduleName in modules1.Union(modules2))
                {
                    var moduleElem = await CreateModuleElem(taskElem.Url, moduleName, modules1.Contains(moduleName), modules2.Contains(moduleName), ddTypes, expandedUrls, ct);
                    // CreateModuleElem returns null when cancelled, and this check runs before the
                    // add, so a null node never enters the tree.
                    if (ct.IsCancellationRequested)
                        return;
                    taskElem.Children.Add(moduleElem);
                }

                // Added after all module nodes because ddTypes is filled while those modules are
                // parsed; built any earlier, it would be empty.
                taskElem.Children.Add(CreateTypesElem(taskElem.Url, ddTypes));
            }

            ddTypes.Clear();

            // HOME gets its own one-time defaults under the same #DEFAULT marker scheme, and the
            // RS entry beneath it starts excluded.
            var homeUrl = "/HOME";
            if (!_relation.ExcludedUrls.Contains(homeUrl + "/#DEFAULT"))
            {
                _relation.ExcludedUrls.Add(homeUrl + "/#DEFAULT");
                _relation.ExcludedUrls.Add(homeUrl + "/RS");
            }

            var masterFiles = await FirstEndPoint.GetChildren(homeUrl);
            if (ct.IsCancellationRequested)
                return;

            var slaveFiles = await SecondEndPoint.GetChildren(homeUrl);
            if (ct.IsCancellationRequested)
                return;

            var homeElem = new TransferElement()
            {
                Image = GUISupport.TreeImageHelper.GetImage("Folder"),
                StartExpanded = true,
                ExistsInMaster = true,
                ExistsInSlave = true,
                Text = "HOME",
                Type = TransferElementType.Directory,
                Url = homeUrl,
                Comment = _relation.GetComment(homeUrl),
                CheckBoxVisibility = Visibility.Visible,
                IsChecked = !IsExcluded(homeUrl)
            };
            root.Children.Add(homeElem);

            // Unlike task and module names, HOME entries are matched ignoring case, so README and
            // readme form one node with both existence flags true.
            foreach (var fileName in masterFiles.Union(slaveFiles, StringComparer.InvariantCultureIgnoreCase))
            {
                bool existsInMaster = masterFiles.Contains(fileName, StringComparer.InvariantCultureIgnoreCase);
                bool existsInSlave = slaveFiles.Contains(fileName, StringComparer.InvariantCultureIgnoreCase);

                // Names ending in .mod or .sys, in any case, are parsed like task modules and add
                // to ddTypes. Every other name becomes a plain File node, which Analyze and
                // Transfer handle as raw bytes.
                if (fileName.EndsWith(".mod", StringComparison.InvariantCultureIgnoreCase) || fileName.EndsWith(".sys", StringComparison.InvariantCultureIgnoreCase))
                {
                    // rapid module
                    var moduleElem = await CreateModuleElem(homeElem.Url, fileName, existsInMaster, existsInSlave, ddTypes, expandedUrls, ct);
                    if (ct.IsCancellationRequested)
                        return;
                    homeElem.Children.Add(moduleElem);
                }
                else
                {
                    // generic file
                    
                    var fileElem = new TransferElement()
                    {
                        Url = homeUrl + "/" + fileName,
                        Type = TransferElementType.File,
                        ExistsInMaster = existsInMaster,
                        ExistsInSlave = existsInSlave,
                        Text = fileName,
                        Comment = _relation.GetComment(homeUrl + "/" + fileName),
                        CheckBoxVisibility = Visibility.Visible,
                        Header = new WpfTreeHeader(TransferResource.Files, 2, null),
                        Image = GUISupport.TreeImageHelper.GetImage("GenericDocument"),
                        IsChecked = !IsExcluded(homeUrl + "/" + fileName)
                    };

                    homeElem.Children.Add(fileElem);
                }

            }

            // HOME gets its own #Types node, built from the types declared in its .mod and .sys
            // files.
            homeElem.Children.Add(CreateTypesElem(homeUrl, ddTypes));

        }

        /// <summary>
        /// Reads attributes and text from each side where the module exists. If both texts were
        /// read, it parses them and adds up to two folder nodes: data declarations under
        /// #Declarations and routines under #Routines. The data type of each declaration is added
        /// to ddTypes. The returned node keeps both texts and both attribute sets, which Analyze
        /// and Transfer use later.
        /// </summary>
        async Task<TransferModuleElement> CreateModuleElem(string parentUrl, string moduleName, bool existsInMaster, bool existsInSlave, HashSet<string> ddTypes, IEnumerable<string> expandedUrls, CancellationToken ct)
        {
            var moduleUrl = parentUrl + "/" + moduleName;
            var moduleElem = new TransferModuleElement();

            moduleElem.ExistsInMaster = existsInMaster;
            if (moduleElem.ExistsInMaster)
            {
                // Attributes are read first because the text of an Encoded module is not fetched.
                // MasterModuleText then stays null, which skips parsing below and leads Analyze to
                // mark the module AccessDenied.
                moduleElem.MasterModuleAttrs = await FirstEndPoint.GetFileAttributes(moduleUrl);
                if (!moduleElem.MasterModuleAttrs.HasFlag(RobModuleAttributes.Encoded))
                {
                    // don't try to get the file text if the module is encoded, this will fail since the file is more or less binary
                    try
                    {
                        // Carriage returns are stripped so that the parser's offsets and every
                        // later Substring refer to the same characters, and so that texts
                        // differing only in line endings compare equal.
                        moduleElem.MasterModuleText = (await FirstEndPoint.GetFileText(moduleUrl)).Replace("\r", "");

                    }
                    catch (RobApiException r)
                    {
                        // is there a better way to determine that the module is blanked out than relying on this error code?
                        if (r.HResult == unchecked((int)0xC0048416))
                        {
                            moduleElem.ExistsInMaster = false;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }

                // Returning null here is harmless because the caller checks the token before
                // adding the result.
                if (ct.IsCancellationRequested)
                    return null;
            }

            moduleElem.ExistsInSlave = existsInSlave;
            if (moduleElem.ExistsInSlave)
            {
                // The slave side repeats the same steps; a slave module hit by the same HResult
                // gets ExistsInSlave false, so Analyze treats it as absent there.
                moduleElem.SlaveModuleAttrs = await SecondEndPoint.GetFileAttributes(moduleUrl);
                if (!moduleElem.SlaveModuleAttrs.HasFlag(RobModuleAttributes.Encoded))
                {
                    try
                    {
                        moduleElem.SlaveModuleText = (await SecondEndPoint.GetFileText(moduleUrl)).Replace("\r", "");
                    }
                    catch (RobApiException r)
                    {
                        // is there a better way to determine that the module is blanked out than relying on this error code?
                        if (r.HResult == unchecked((int)0xC0048416))
                        {
                            moduleElem.ExistsInSlave = false;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                
                if (ct.IsCancellationRequested)
                    return null;
            }

            moduleElem.Text = moduleName;
            moduleElem.Type = TransferElementType.Module;
            // The module is shown as a system module when either side has the ReadOnly attribute,
            // otherwise as a program module.
            if (moduleElem.MasterModuleAttrs.HasFlag(RobModuleAttributes.ReadOnly) || moduleElem.SlaveModuleAttrs.HasFlag(RobModuleAttributes.ReadOnly))
            {
                moduleElem.Header = new WpfTreeHeader(TransferResource.SystemModules, 1, null);
                moduleElem.Image = GUISupport.TreeImageHelper.GetImage("RapidModuleSystem");
            }
            else
            {
                moduleElem.Header = new WpfTreeHeader(TransferResource.ProgramModules, 0, null);
                moduleElem.Image = GUISupport.TreeImageHelper.GetImage("RapidModuleProgram");
            }
            moduleElem.Url = moduleUrl;
            // StartExpanded restores expansion from the caller's list of URLs; comment and check
            // state are looked up in the relation by URL.
            moduleElem.StartExpanded = expandedUrls.Contains(moduleElem.Url);
            moduleElem.Comment = _relation.GetComment(moduleUrl);
            moduleElem.IsChecked = !IsExcluded(moduleUrl);

            // we can't run the parsing if either text is blanked out (i.e failed to get)
            if (moduleElem.MasterModuleText == null || moduleElem.SlaveModuleText == null)
            {
                return moduleElem;
            }
 
            // The two parses run one after the other on the stripped texts. If cancellation comes
            // between them, the module node is returned without declaration children rather than
            // as null.
            var masterParseData = await RapidParser.ParseModuleText(moduleElem.MasterModuleText);
            if (ct.IsCancellationRequested)
                return moduleElem;
            var slaveParseData = await RapidParser.ParseModuleText(moduleElem.SlaveModuleText);
            if (ct.IsCancellationRequested)
                return moduleElem;

            {
                // process data declarations

                var masterDataDecls = GetDataDeclarations(masterParseData);
                var slaveDataDecls = GetDataDeclarations(slaveParseData);

                // Keys are "type name" strings, so a declaration whose type differs between the
                // sides appears as two entries: one found only in master and one found only in
                // slave.
                var allDataDeclNames = masterDataDecls.Keys.Union(slaveDataDecls.Keys);

                // if there are any data declarations, add the categories for them
                if (allDataDeclNames.Any())
                {
                    var dataDeclCategoryElem = new TransferElement() // data declaration category, just a placeholder for the real data declarations
                    {
                        Type = TransferElementType.Dummy,
                        Url = moduleElem.Url + "/#Declarations",
                        Image = GUISupport.TreeImageHelper.GetImage("Folder"),
                        Text = TransferResource.DataDeclarations,
                        CheckBoxVisibility = Visibility.Hidden,
                        StartExpanded = expandedUrls.Contains(moduleElem.Url + "/#Declarations")
                    };
                    moduleElem.Children.Add(dataDeclCategoryElem);

                    foreach (var dataDeclName in allDataDeclNames)
                    {
                        // ContainsKey and the indexer use the dictionaries' case-insensitive
                        // comparer. DataType is taken from master when present, otherwise from
                        // slave, which must then hold the key because it came from the union.
                        var dataDeclElem = new TransferDeclarationElement()
                        {
                            Image = GUISupport.TreeImageHelper.GetImage("RsDataDeclaration"),
                            ExistsInMaster = masterDataDecls.ContainsKey(dataDeclName),
                            ExistsInSlave = slaveDataDecls.ContainsKey(dataDeclName),
                            MasterAstNode = masterDataDecls.ContainsKey(dataDeclName) ? masterDataDecls[dataDeclName] : null,
                            SlaveAstNode = slaveDataDecls.ContainsKey(dataDeclName) ? slaveDataDecls[dataDeclName] : null,
                            Text = dataDeclName,
                            Type = TransferElementType.DataDeclaration,
                            Url = moduleElem.Url + "/" + dataDeclName,
                            Comment = _relation.GetComment(moduleElem.Url + "/" + dataDeclName),
                            DataType = masterDataDecls.ContainsKey(dataDeclName) ? GetTypeFromDataDeclarationNode(masterDataDecls[dataDeclName]) : GetTypeFromDataDeclarationNode(slaveDataDecls[dataDeclName])
                        };
                        dataDeclCategoryElem.Children.Add(dataDeclElem);
                        // Recording the type here is what fills the task's #Types node; the
                        // HashSet ignores repeats regardless of case.
                        ddTypes.Add(dataDeclElem.DataType);
                        // Must run after the initializer because it reads the existence flags,
                        // Type and DataType just set; it also sets IsChecked from ExcludedUrls.
                        UpdateDeclarationIncludedState(dataDeclElem);
                    }
                }
            }

            {
                // process routine declarations

                var masterRD = GetRoutineDeclarations(masterParseData);
                // Routine keys join kind and name, for example "PROC main". Routines get no
                // DataType, so they add nothing to ddTypes.
                var slaveRD = GetRoutineDeclarations(slaveParseData);

                var allRDNames = masterRD.Keys.Union(slaveRD.Keys);

                // if there are any routine declarations, add the categories for them
                if (allRDNames.Any())
                {
                    var RDCategoryElem = new TransferElement() // routine dec category, just a placeholder for the real rpocs and funs
                    {
                        Type = TransferElementType.Dummy,
                        Url = moduleElem.Url + "/#Routines",
                        Image = GUISupport.TreeImageHelper.GetImage("Folder"),
                        Text = TransferResource.Routines,
                        CheckBoxVisibility = Visibility.Hidden,
                        StartExpanded = expandedUrls.Contains(moduleElem.Url + "/#Routines")
                    };
                    moduleElem.Children.Add(RDCategoryElem);

                    foreach (var RDName in allRDNames)
                    {
                        var rdElem = new TransferDeclarationElement()
                        {
                            Image = GUISupport.TreeImageHelper.GetImage("RapidProcedure"),
                            ExistsInMaster = masterRD.ContainsKey(RDName),
                            ExistsInSlave = slaveRD.ContainsKey(RDName),
                            MasterAstNode = masterRD.ContainsKey(RDName) ? masterRD[RDName] : null,
                            SlaveAstNode = slaveRD.ContainsKey(RDName) ? slaveRD[RDName] : null,
                            Text = RDName,
                            Type = TransferElementType.Routine,
                            Url = moduleElem.Url + "/" + RDName,
                            Comment = _relation.GetComment(moduleElem.Url + "/" + RDName)
                        };
                        RDCategoryElem.Children.Add(rdElem);
                        UpdateDeclarationIncludedState(rdElem);
                    }
                }
            }

            return moduleElem;
        }

        /// <summary>
        /// Builds a #Types folder with its checkbox hidden and one RapidType child per collected
        /// type. Each child's URL uses the #DATATYPES segment that ExcludedUrls and IsTypeExcluded
        /// look up, so the default tooldata and wobjdata entries start unchecked. Both existence
        /// flags are false because types are not compared between sides.
        /// </summary>
        TransferElement CreateTypesElem(string parentUrl, HashSet<string> ddTypes)
        {
            var elem = new TransferElement()
            {
                Type = TransferElementType.Dummy,
                Url = parentUrl + "/#Types",
                Image = GUISupport.TreeImageHelper.GetImage("Folder"),
                StartExpanded = true,
                Text = TransferResource.DataDeclarationsOfType,
                CheckBoxVisibility = Visibility.Hidden
            };

            foreach (var ddType in ddTypes)
            {
                var typeElem = new TransferElement()
                {
                    Image = GUISupport.TreeImageHelper.GetImage("RsDataDeclaration"),
                    Text = ddType,
                    Type = TransferElementType.RapidType,
                    ExistsInMaster = false,
                    ExistsInSlave = false,
                    Url = parentUrl + "/#DATATYPES/" + ddType,
                    Comment = _relation.GetComment(parentUrl + "/#DATATYPES/" + ddType),
                    IsChecked = !IsExcluded(parentUrl + "/#DATATYPES/" + ddType)
                };
                elem.Children.Add(typeElem);
            }

            return elem;
        }

        /// <summary>
        /// Checks only access, for the given direction: the source must allow reading and the
        /// target must allow writing at the node's URL. Because || short-circuits, reason holds the
        /// read failure when reading is denied, and the write failure otherwise. Transfer looks
        /// only for AccessDenied on these nodes.
        /// </summary>
        public void UpdateTaskOrDirectoryState(TransferElement elem, TransferDirection direction)
        {
            // first check access
            var sourceEndpoint = direction == TransferDirection.MasterToSlave ? FirstEndPoint : SecondEndPoint;
            var targetEndpoint = direction == TransferDirection.MasterToSlave ? SecondEndPoint : FirstEndPoint;

            string reason;

            if (!sourceEndpoint.HasReadAccess(elem.Url, out reason) || !targetEndpoint.HasWriteAccess(elem.Url, out reason))
            {
                elem.AccessDeniedReason = reason;
                elem.Action = TransferElementAction.AccessDenied;
                return;
            }

            elem.Action = TransferElementAction.Undefined;
        }

        public void UpdateDeclarationIncludedState(TransferDeclarationElement elem)
        {
            // the checkbox is only enabled if the declaration exists in both endpoints
            elem.CheckBoxEnabled = elem.ExistsInMaster && elem.ExistsInSlave;

            // declaration is locked if it's part of a type, or is a tooldata/wobjdata/loaddata declaration of tool0/wobj0/load0 (since these always exist on the controller)
            elem.Locked = false;

            // Only data declarations can be locked; routines go straight to the check-state rule
            // below.
            if (elem.Type == TransferElementType.DataDeclaration)
            {
                // part of a type?
                var taskUrl = ((elem.Parent.Parent as TransferModuleElement)?.Parent as TransferElement)?.Url;
                var typeExcluded = taskUrl != null && IsTypeExcluded(taskUrl, elem.DataType);

                // tool0/wobj0
                var isSpecialData = elem.Text == "tooldata tool0" || elem.Text == "wobjdata wobj0" || elem.Text == "loaddata load0";

                // A locked declaration is forced unchecked, which AnalyzeModuleElement turns into
                // Exclude. When the declaration exists on both sides, ComputeResultModuleText then
                // keeps the target's version of it.
                if (typeExcluded || isSpecialData)
                {
                    elem.CheckBoxEnabled = false;
                    elem.IsChecked = false;
                    elem.Locked = true;
                    return;
                }
            }

            // A declaration that exists on only one side cannot be toggled on its own, so it
            // follows its parent: checked unless the parent is explicitly false. For example, a
            // PROC found only in master under a checked parent becomes checked and, for
            // MasterToSlave, is created.
            if (!elem.CheckBoxEnabled)
            {
                elem.IsChecked = ((TransferElement)elem.Parent).IsChecked != false;
            }
            else
            {
                elem.IsChecked = !IsExcluded(elem.Url);
            }
        }

        /// <summary>
        /// Walks up the URL one segment at a time, so any listed ancestor excludes everything below
        /// it; matching ignores case. Example: with "/RAPID/T_ROB1/BASE" listed,
        /// "/RAPID/T_ROB1/BASE/x" itself is not found, the last segment is cut, the parent matches
        /// and the result is true.
        /// </summary>
        bool IsExcluded(string url)
        {
            while (true)
            {
                if (_relation.ExcludedUrls.Contains(url, StringComparer.OrdinalIgnoreCase))
                    return true;

                var ind = url.LastIndexOf('/');
                if (ind == -1)
                    break;

                url = url.Substring(0, ind);
            }

            return false;
        }

        /// <summary>
        /// Unlike IsExcluded, this is an exact lookup of one #DATATYPES entry under the given URL,
        /// with no walk upward.
        /// </summary>
        bool IsTypeExcluded(string url, string type)
        {
            return _relation.ExcludedUrls.Contains(url + "/#DATATYPES/" + type, StringComparer.OrdinalIgnoreCase);
        }

        public void Analyze(TransferElement root, TransferDirection direction)
        {
            // do the initial preparation. we need two sections in order to use descendants with right scope
            // first handle tasks and folders
            foreach (var taskElem in root.Descendants<TransferElement>(e => e.Type == TransferElementType.Task || e.Type == TransferElementType.Directory))
            {
                // Access is decided before the modules are analyzed. A module's own analysis does
                // not read this state, but Transfer skips the whole task or directory when it is
                // AccessDenied.
                UpdateTaskOrDirectoryState(taskElem, direction);

                foreach (var moduleElem in taskElem.Descendants<TransferModuleElement>())
                {
                    AnalyzeModuleElement(moduleElem, direction);
                }
            }

            // handle regular files
            foreach (var fileElem in root.Descendants<TransferElement>(e => e.Type == TransferElementType.File))
            {
                // Files are searched from root rather than per task, because their File type does
                // not match the first predicate; they are analyzed whatever the access result of
                // their directory.
                AnalyzeFileElement(fileElem, direction);
            }

        }

        /// <summary>
        /// Chooses one action from the checkbox and the two existence flags, read in direction
        /// terms and checked in this order. Example: MasterToSlave, a checked file found only on
        /// the slave gives Delete, so the target copy is removed. A file on both sides is always
        /// Update because contents are not compared.
        /// </summary>
        public void AnalyzeFileElement(TransferElement fileElem, TransferDirection direction)
        {
            var existsInSource = direction == TransferDirection.MasterToSlave ? fileElem.ExistsInMaster : fileElem.ExistsInSlave;
            var existsInTarget = direction == TransferDirection.MasterToSlave ? fileElem.ExistsInSlave : fileElem.ExistsInMaster;

            if (fileElem.IsChecked == false)
                fileElem.Action = TransferElementAction.Exclude;
            else if (!existsInSource)
                fileElem.Action = TransferElementAction.Delete;
            else if (!existsInTarget)
                fileElem.Action = TransferElementAction.Create;
            else
                fileElem.Action = TransferElementAction.Update;
        }

        public void AnalyzeModuleElement(TransferModuleElement moduleElem, TransferDirection direction)
        {
            // The parent is the task or HOME node; its RapidType descendants supply the excluded
            // type names used below.
            var taskOrFolderElem = moduleElem.Parent;

            moduleElem.ResultModuleText = null; // the module needs to be updated if we analyze again

            var existsInSource = direction == TransferDirection.MasterToSlave ? moduleElem.ExistsInMaster : moduleElem.ExistsInSlave;
            var existsInTarget = direction == TransferDirection.MasterToSlave ? moduleElem.ExistsInSlave : moduleElem.ExistsInMaster;

            // These early returns set the module action before any declaration is visited. For
            // Exclude, Delete, AccessDenied and Create the declaration nodes keep the actions of
            // any earlier analysis, and ResultModuleText stays null.
            if (moduleElem.IsChecked == false)
            {
                moduleElem.Action = TransferElementAction.Exclude;
                return;
            }

            if (!existsInSource)
            {
                moduleElem.Action = TransferElementAction.Delete;
                return;
            }
            else if (moduleElem.MasterModuleAttrs.HasFlag(RobModuleAttributes.Encoded) || moduleElem.SlaveModuleAttrs.HasFlag(RobModuleAttributes.Encoded))
            {
                // Encoded on either side blocks every remaining case because its text was never
                // read, so nothing can be compared or copied. A module that is absent from the
                // source is still deleted even when encoded.
                moduleElem.AccessDeniedReason = TransferResource.ModuleEncoded;
                moduleElem.Action = TransferElementAction.AccessDenied;
                return;
            }

            // Create later copies the whole source text, so the choices made on individual
            // declarations do not apply.
            if (!existsInTarget)
            {
                moduleElem.Action = TransferElementAction.Create;
                return;
            }

            // gather the set of excluded types
            var excludedTypes = new HashSet<string>(taskOrFolderElem.Descendants<TransferElement>(e => e.Type == TransferElementType.RapidType && e.IsChecked == false).Select(e => e.Text), StringComparer.OrdinalIgnoreCase);

            // check data declaration
            foreach (var elem in moduleElem.Descendants<TransferDeclarationElement>(e => e.Type == TransferElementType.DataDeclaration))
            {
                // Data declarations treat an indeterminate null check state as excluded; the
                // routine loop below excludes only on false.
                if (elem.IsChecked != true || excludedTypes.Contains(elem.DataType)) // entire type(s) may be excluded
                {
                    elem.Action = TransferElementAction.Exclude;
                }
                else if (!elem.ExistsInMaster)
                {
                    // Actions are in target terms: a declaration missing from master is deleted
                    // from the slave for MasterToSlave, and created in master for the other
                    // direction.
                    elem.Action = direction == TransferDirection.MasterToSlave ? TransferElementAction.Delete : TransferElementAction.Create;
                }
                else if (!elem.ExistsInSlave)
                {
                    elem.Action = direction == TransferDirection.MasterToSlave ? TransferElementAction.Create : TransferElementAction.Delete;
                }
                else
                {
                    // The texts of each node's span are compared exactly, so a change in spacing
                    // or in a comment inside the span counts as Update.
                    var masterLines = GetAstNodeText(moduleElem.MasterModuleText, elem.MasterAstNode);
                    var slaveLines = GetAstNodeText(moduleElem.SlaveModuleText, elem.SlaveAstNode);

                    if (masterLines == slaveLines)
                    {
                        elem.Action = TransferElementAction.NoChange;
                    }
                    else
                    {
                        elem.Action = TransferElementAction.Update;
                    }
                }
            }

            // check routine declarations
            foreach (var elem in moduleElem.Descendants<TransferDeclarationElement>(e => e.Type == TransferElementType.Routine))
            {
                if (elem.IsChecked == false)
                {
                    elem.Action = TransferElementAction.Exclude;
                }
                else if (!elem.ExistsInMaster)
                {
                    elem.Action = direction == TransferDirection.MasterToSlave ? TransferElementAction.Delete : TransferElementAction.Create;
                }
                else if (!elem.ExistsInSlave)
                {
                    elem.Action = direction == TransferDirection.MasterToSlave ? TransferElementAction.Create : TransferElementAction.Delete;
                }
                else
                {
                    var masterNodeText = GetAstNodeText(moduleElem.MasterModuleText, elem.MasterAstNode);
                    var slaveNodeText = GetAstNodeText(moduleElem.SlaveModuleText, elem.SlaveAstNode);

                    if (masterNodeText == slaveNodeText)
                    {
                        elem.Action = TransferElementAction.NoChange;
                    }
                    else
                    {
                        elem.Action = TransferElementAction.Update;
                    }
                }
            }

            // Runs after every declaration has its action, because splicing is driven by the
            // Exclude actions just set.
            ComputeResultModuleText(moduleElem, direction);

            // The module is NoChange when the spliced text equals the target text exactly, even if
            // some declarations are marked Update; for example, when the only differing
            // declarations are excluded and the rest of both texts match.
            if (moduleElem.TargetModuleText == moduleElem.ResultModuleText)
            {
                moduleElem.Action = TransferElementAction.NoChange;
            }
            else
            {
                moduleElem.Action = TransferElementAction.Update;

                // The changed-line count is worked out on a pool thread and stored on the element
                // later, so Analyze returns before it is ready. It diffs master against slave
                // whichever direction was chosen.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    var list1 = new DiffList_String(moduleElem.MasterModuleText, true);
                    var list2 = new DiffList_String(moduleElem.SlaveModuleText, true);
                    var engine = new DiffEngine();
                    engine.ProcessDiff(list1, list2, DiffEngineLevel.SlowPerfect);
                    var report = engine.DiffReport();
                    // Unchanged spans are left out of the total, so only the lengths of the
                    // changed span kinds are summed.
                    moduleElem.ChangedLines = report.Cast<DiffResultSpan>().Where(s => s.Status != DiffResultSpanStatus.NoChange).Sum(s => s.Length);
                });
            }
        }

        /// <summary>
        /// The offsets come from parsing this same text after carriage returns were stripped, so
        /// the span lines up; a node without a StartOffset makes Value throw.
        /// </summary>
        string GetAstNodeText(string text, IAstNode node)
        {
            return text.Substring(node.StartOffset.Value, node.Length);
        }

        /// <summary>
        /// Returns declarations keyed "type name" under a case-insensitive comparer. Nodes with
        /// fewer than four children are skipped. Distinct compares names only, ignoring case, so
        /// only the first of two declarations with the same name survives, which also keeps
        /// ToDictionary from throwing on a repeated key. An absent AST gives an empty map, so such
        /// a module shows no declarations.
        /// </summary>
        Dictionary<string, IAstNode> GetDataDeclarations(RapidParseData pd)
        {
            if (pd.Ast == null)
            {
                return new Dictionary<string, IAstNode>();
            }

            return pd.Ast.ChildCollection("DataDeclarations").Where(n => n.Value == "DataDeclaration").Where(n => n.Children.Count >= 4).Distinct(
                new LambdaComparer<IAstNode>((a, b) => string.Equals(GetNameFromDataDeclarationNode(a), GetNameFromDataDeclarationNode(b), StringComparison.OrdinalIgnoreCase))).
                ToDictionary(n => GetTypeFromDataDeclarationNode(n) + " " + GetNameFromDataDeclarationNode(n), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Child 1 holds the name and child 0 the type; GetDataDeclarations has already required at
        /// least four children.
        /// </summary>
        string GetNameFromDataDeclarationNode(IAstNode n)
        {
            return n.Children[1].Value;
        }

        string GetTypeFromDataDeclarationNode(IAstNode n)
        {
            return n.Children[0].Value;
        }
        
        /// <summary>
        /// Works like GetDataDeclarations but for routines. Nodes of other kinds give a null name
        /// and are filtered out, repeated names are dropped, and the key joins kind and name, for
        /// example "TRAP reset".
        /// </summary>
        Dictionary<string, IAstNode> GetRoutineDeclarations(RapidParseData pd)
        {
            if (pd.Ast == null)
            {
                return new Dictionary<string, IAstNode>();
            }

            return pd.Ast.ChildCollection("RoutineDeclarations").Where(n => GetNameFromRoutineDeclarationNode(n) != null).Distinct(
                new LambdaComparer<IAstNode>((a, b) => string.Equals(GetNameFromRoutineDeclarationNode(a), GetNameFromRoutineDeclarationNode(b), StringComparison.OrdinalIgnoreCase))).
                ToDictionary(n => GetKindFromRoutineDeclarationNode(n) + " " + GetNameFromRoutineDeclarationNode(n), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For functions the name is at child 1 rather than child 0; any node value not listed
        /// returns null.
        /// </summary>
        string GetNameFromRoutineDeclarationNode(IAstNode n)
        {
            switch (n.Value)
            {
                case "ProcedureDeclaration":
                    return n.Children[0].Value;
                case "FunctionDeclaration":
                    return n.Children[1].Value;
                case "TrapDeclaration":
                    return n.Children[0].Value;
            }
            return null;
        }

        /// <summary>
        /// Supplies the key prefix and covers the same cases as the name lookup, so every node that
        /// passes the name filter gets a non-null kind.
        /// </summary>
        string GetKindFromRoutineDeclarationNode(IAstNode n)
        {
            switch (n.Value)
            {
                case "ProcedureDeclaration":
                    return "PROC";
                case "FunctionDeclaration":
                    return "FUNC";
                case "TrapDeclaration":
                    return "TRAP";
            }
            return null;
        }

        /// <summary>
        /// Raised with the module caption or the file URL each time writing one item throws. A
        /// handler sets Cancel to stop the whole transfer; otherwise the loop moves on to the next
        /// item.
        /// </summary>
        public event Action<string, CancelEventArgs> ModuleFailed;

        /// <summary>
        /// Carries out the actions set by Analyze, so Analyze must run first for the same
        /// direction; Update writes ResultModuleText, which only that run fills. All writes go
        /// through the target's WriteTransaction, and the delegate's bool is returned: false when a
        /// ModuleFailed handler cancels, true otherwise.
        /// </summary>
        public async Task<bool> Transfer(TransferElement root, TransferDirection direction)
        {            
            // targetRef is the relation's description of the target and is used only for its
            // DisplayName in log messages.
            var targetRef = direction == TransferDirection.MasterToSlave ? _relation.SecondEndPoint : _relation.FirstEndPoint;
            var targetEndpoint = direction == TransferDirection.MasterToSlave ? SecondEndPoint : FirstEndPoint;
            var sourceEndpoint = direction == TransferDirection.MasterToSlave ? FirstEndPoint : SecondEndPoint;

            return await targetEndpoint.WriteTransaction(async () =>
            {
                foreach (TransferElement taskOrHomeElem in root.Children)
                {
                    // An unchecked or access-denied task or directory is skipped whole; an
                    // indeterminate null check still runs, since only false counts.
                    if (taskOrHomeElem.IsChecked != false && taskOrHomeElem.Action != TransferElementAction.AccessDenied)
                    {
                        // Only direct children are visited, which is where BuildSpecification
                        // places module and file nodes.
                        var moduleElems = taskOrHomeElem.Children.OfType<TransferModuleElement>().ToList();

                        foreach (var moduleElem in moduleElems)
                        {
                            var moduleCaption = taskOrHomeElem.Text + "/" + moduleElem.Text;
                            try
                            {
                                switch (moduleElem.Action)
                                {
                                    // Create makes the file with the source's attributes and then
                                    // writes the source text, whose carriage returns were removed
                                    // when it was read.
                                    case TransferElementAction.Create:
                                        {
                                            var text = direction == TransferDirection.MasterToSlave ? moduleElem.MasterModuleText : moduleElem.SlaveModuleText;

                                            var moduleAttrs = direction == TransferDirection.MasterToSlave ? moduleElem.MasterModuleAttrs : moduleElem.SlaveModuleAttrs;
                                            await targetEndpoint.CreateFile(moduleElem.Url, moduleAttrs);
                                            await targetEndpoint.SetFileText(moduleElem.Url, text);

                                            Logger.AddMessage(string.Format(TransferResource.ModuleCreated, targetRef.DisplayName, moduleCaption));
                                            break;

                                        }
                                    case TransferElementAction.Delete:
                                        {
                                            await targetEndpoint.DeleteFile(moduleElem.Url);

                                            Logger.AddMessage(string.Format(TransferResource.ModuleDeleted, targetRef.DisplayName, moduleCaption));
                                            break;
                                        }
                                    case TransferElementAction.Update:
                                        {
                                            await targetEndpoint.SetFileText(moduleElem.Url, moduleElem.ResultModuleText);

                                            Logger.AddMessage(string.Format(TransferResource.ModuleUpdated, targetRef.DisplayName, moduleCaption));
                                            break;
                                        }
                                    // Undefined means Analyze never set an action; the exception
                                    // is caught below and reported like any other failure. Actions
                                    // with no case here, such as AccessDenied, leave the switch
                                    // without writing anything.
                                    case TransferElementAction.Undefined:
                                        throw new InvalidOperationException();
                                    case TransferElementAction.Exclude:
                                    case TransferElementAction.NoChange:
                                        // continue inside the switch moves on to the next module;
                                        // the catch is not involved.
                                        continue; // do nothing 
                                }
                            }
                            catch (Exception ex)
                            {
                                // Every failure is logged before the event is raised:
                                // RobApiException goes to its own logger and any other exception
                                // to the application log.
                                if (ex is RobApiException)
                                    RobApiLogger.LogRobApiException(null, RobCtrlType.Rc, (RobApiException)ex);
                                else
                                    ApplicationLogger.LogException(ex);

                                if (ModuleFailed != null)
                                {
                                    var e = new CancelEventArgs();
                                    ModuleFailed(moduleCaption, e);

                                    if (e.Cancel)
                                        return false;
                                }
                            }
                        }

                        // process root level files here
                        foreach (TransferElement fileElem in taskOrHomeElem.Children.OfType<TransferElement>().Where(e => e.Type == TransferElementType.File))
                        {
                            try
                            {
                                // File contents are read from the source at transfer time, not
                                // from data held in the tree, so the bytes copied are whatever the
                                // source holds at that moment.
                                byte[] data;
                                switch (fileElem.Action)
                                {
                                    case TransferElementAction.Create:
                                        {
                                            // get the file data from the source endpoint
                                            data = await sourceEndpoint.GetFileData(fileElem.Url);

                                            // create the file in the target endpoint
                                            await targetEndpoint.CreateFile(fileElem.Url, RobModuleAttributes.None);

                                            // transfer the data to target endpoint
                                            await targetEndpoint.SetFileData(fileElem.Url, data);

                                            Logger.AddMessage(string.Format(TransferResource.ModuleCreated, targetRef.DisplayName, fileElem.Text));
                                            break;

                                        }
                                    case TransferElementAction.Update:
                                        {
                                            data = await sourceEndpoint.GetFileData(fileElem.Url);
                                            await targetEndpoint.SetFileData(fileElem.Url, data);                                        

                                            Logger.AddMessage(string.Format(TransferResource.ModuleUpdated, targetRef.DisplayName, fileElem.Text));
                                            break;
                                        }
                                    case TransferElementAction.Delete:
                                        {
                                            await targetEndpoint.DeleteFile(fileElem.Url);

                                            Logger.AddMessage(string.Format(TransferResource.ModuleDeleted, targetRef.DisplayName, fileElem.Text));
                                            break;
                                        }
                                    case TransferElementAction.Undefined:
                                        throw new InvalidOperationException();
                                    case TransferElementAction.Exclude:
                                    case TransferElementAction.NoChange:
                                        continue; // do nothing 
                                }
                            }
                            catch (Exception ex)
                            {
                                if (ex is RobApiException)
                                    RobApiLogger.LogRobApiException(null, RobCtrlType.Rc, (RobApiException)ex);
                                else
                                    ApplicationLogger.LogException(ex);

                                if (ModuleFailed != null)
                                {
                                    var e = new CancelEventArgs();
                                    // Files are reported by URL, while modules are reported by
                                    // their task/module caption.
                                    ModuleFailed(fileElem.Url, e);

                                    if (e.Cancel)
                                        return false;
                                }
                            }
                        }
                    }
                }
                // Reached when no handler cancelled, even if some items failed and were only
                // logged.
                return true;
            });
        }

        /// <summary>
        /// Builds the text written for Update: the source module text, except that each
        /// user-excluded declaration present on both sides keeps its target text. Nodes are sorted
        /// by source offset so the cursor only moves forward. Example: source "ABCDEFGH", one
        /// excluded node at offset 2 with length 3, target node text "xy": AB is copied and ind
        /// becomes 2, xy is appended, ind jumps to 5, then FGH is added, giving "ABxyFGH".
        /// </summary>
        void ComputeResultModuleText(TransferModuleElement moduleElem, TransferDirection direction)
        {
            // replace changed stuff in the source module text
            var splicedNodes = moduleElem.Children.Descendants<WpfTreeNode>(e => e.Children).OfType<TransferDeclarationElement>().Where(e => e.Action == TransferElementAction.Exclude).Where(e => e.ExistsInMaster && e.ExistsInSlave); // notice that we select those that *are* excluded

            if (direction == TransferDirection.MasterToSlave)
            {
                splicedNodes = splicedNodes.OrderBy(e => e.MasterAstNode.StartOffset.Value); // make sure they're ordered correctly
            }
            else
            {
                splicedNodes = splicedNodes.OrderBy(e => e.SlaveAstNode.StartOffset.Value); // make sure they're ordered correctly
            }

            var sb = new StringBuilder();
            var sourceText = direction == TransferDirection.MasterToSlave ? moduleElem.MasterModuleText : moduleElem.SlaveModuleText;
            // AnalyzeModuleElement compares TargetModuleText with the result as soon as this
            // method returns.
            moduleElem.SourceModuleText = sourceText;
            var targetText = direction == TransferDirection.MasterToSlave ? moduleElem.SlaveModuleText : moduleElem.MasterModuleText;
            moduleElem.TargetModuleText = targetText;

            var ind = 0;
            foreach (var declElem in splicedNodes)
            {
                var sourceNode = direction == TransferDirection.MasterToSlave ? declElem.MasterAstNode : declElem.SlaveAstNode;
                var targetNode = direction == TransferDirection.MasterToSlave ? declElem.SlaveAstNode : declElem.MasterAstNode;

                // add the source text until the start of the spliced node
                var firstLen = sourceNode.StartOffset.Value - ind;
                // firstLen is zero when two spliced nodes are adjacent, and the check skips an
                // empty append.
                if (firstLen > 0)
                {
                    sb.Append(sourceText.Substring(ind, firstLen));
                    ind += firstLen;
                }

                // add the target text of the spliced node
                sb.Append(targetText.Substring(targetNode.StartOffset.Value, targetNode.Length));

                // skip the source text of the spliced node
                ind += sourceNode.Length;
            }

            // add the remainder of the source text that wasn't spliced in
            if (ind < sourceText.Length)
                sb.Append(sourceText.Substring(ind));

            // This replaces the null that AnalyzeModuleElement set at its start, and it is what
            // Transfer writes for an Update.
            moduleElem.ResultModuleText = sb.ToString();
        }
    }
}
