/*
 * Backs a dialog that builds a query against a data source in three steps. The user fills in
 * required connection properties, picks an object from the list loaded for those values, and picks
 * fields of that object. Initialize must run after construction: it reads the source
 * configuration, wraps the required properties in editing models, then loads the first level of
 * property items and the object list through RunLongOperation. A change to a property value
 * reloads items for later dependency levels and the object list, and selecting an object loads its
 * fields on first use. Any change to the selected fields rebuilds two texts: the script shown to
 * the user, optionally prefixed by a LOAD statement, and a raw query used for preview and editor
 * commands. Failures in long operations are logged and shown in a message box, unless
 * SetViewClosed has been called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

using LormeNix.Common.Metadata;
using LormeNix.Common.Services;
using System.Windows.Threading;
using System.Windows.Controls;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Windows.Models;
using Property = LormeNix.Common.DataContracts.Property;
using LormeNix.Common.Properties;
using Unity;

namespace LormeNix.Common.Windows.Select
{
    public class SelectDialogViewModel : WaitingViewModelBase, ISelectDialogViewModel
    {
        private readonly ISourceMetadataService sourceMetadataService;
        private readonly IConnectorMetadataService connectorMetadataService;
        private readonly IQueryBuilderService queryBuilderService;
        private readonly IPropertiesEditingAdapter propertiesEditingAdapter;
        private readonly IEditorController editorController;
        private IList<SelectBuilderField> fields = new List<SelectBuilderField>();
        /// <summary>
        /// Set by Initialize and passed to every metadata, query builder and editor command call.
        /// </summary>
        private IConnectionProperties connectionProperties;
        /// <summary>
        /// Fetched inside Initialize's long operation and passed to every query builder call that
        /// generates a script or a preview query.
        /// </summary>
        private SourceInfoMetadata sourceInfoMetadata = null;
        /// <summary>
        /// Holds either the generated script or, when select editing is allowed, the text the user
        /// typed through the QueryText setter. An empty value makes the QueryText getter generate
        /// the script again.
        /// </summary>
        private string currentQueryText = string.Empty;
        
        private SelectBuilderObject _selectedDataSourceObject;
        private ObservableCollection<SelectBuilderField> _selectedFields;
        /// <summary>
        /// Replaced as a whole by LoadObjects and ClearObjectsList, and set to null through
        /// DatasourceObjects when the required values are incomplete.
        /// </summary>
        private IList<SelectBuilderObject> _datasourceObjects;
        private IList<FieldFormatType> _fieldFormatTypes;
        private FieldFormatType _fieldFormatSelected;
        private Action<bool?> _acceptDelegate;
        private bool includePrecedingLoad;
        private bool showDescriptions;
        private bool isPrecedingLoadVisible = true;
        private bool isShowDescriptionsVisible;
        /// <summary>
        /// Reset by every LoadObjects call and set once descriptions have been fetched, so turning
        /// ShowDescriptions off and on again does not fetch them a second time.
        /// </summary>
        private bool descriptionsLoaded;
        /// <summary>
        /// This field and the next hold the arguments of the last LoadObjects call when
        /// descriptions are deferred, so ShowDescriptions can fetch descriptions later with the
        /// same filter.
        /// </summary>
        private IConnectionProperties currentloadObjectConnectionProperties;
        private GetTableMetadataParameters currentloadObjectGetTableMetadataParameters;
        private bool generatesCustomLoadStatement;
        private readonly ISelectPropertiesOverrider _selectPropertiesOverrider;
        /// <summary>
        /// Once set, message boxes are no longer shown. Errors are still written to the log.
        /// </summary>
        private bool _isViewClosed;
        private readonly HelpService _helpService;

        /// <summary>
        /// Unity calls this constructor when it resolves the view model, and it resolves
        /// editorController through the named registration
        /// RegisteredTypeNames.SelectEditorController.
        /// </summary>
        [InjectionConstructor]
        public SelectDialogViewModel(ISourceMetadataService sourceMetadataService, IConnectorMetadataService connectorMetadataService, IQueryBuilderService queryBuilderService, IPropertiesEditingAdapter propertiesEditingAdapter, PreviewDataViewModel previewDataViewModel, [Dependency(RegisteredTypeNames.SelectEditorController)] IEditorController editorController, ISelectPropertiesOverrider selectPropertiesOverrider)
        {
            this.sourceMetadataService = sourceMetadataService;
            this.connectorMetadataService = connectorMetadataService;
            this.queryBuilderService = queryBuilderService;
            this.propertiesEditingAdapter = propertiesEditingAdapter;
            this.editorController = editorController;
            this._selectPropertiesOverrider = selectPropertiesOverrider;
            _helpService = new HelpService(connectorMetadataService);
            _selectedFields = new ObservableCollection<SelectBuilderField>();
            // Subscribing here means any add or remove on the selection rebuilds both query texts
            // and refreshes the Preview command.
            _selectedFields.CollectionChanged += _selectedFields_CollectionChanged;

            FieldFormatTypes = new List<FieldFormatType>
                            {
                                new FieldFormatType{FieldOrder = FieldOrder.OriginalOrder, FieldOrderDescription = LocalizableResourcesUI.SelectDialogSort_OriginalOrderText},
                                new FieldFormatType{FieldOrder = FieldOrder.TextOrder, FieldOrderDescription = LocalizableResourcesUI.SelectDialogSort_AlphabeticallOrderText}
                            };
            // Starts in original metadata order. The setter also raises the change for
            // FieldsOfSelectedDataSourceObject, whose order depends on this choice.
            FieldFormatSelected = FieldFormatTypes[0];

            // Preview has to exist before the selected fields change, because
            // UpdateCanPreviewState calls RaiseCanExecuteChanged on it.
            InitializeCommands();

            PreviewViewModel = previewDataViewModel;
        }

        /// <summary>
        /// Takes the object list straight from the caller instead of loading it through the
        /// metadata services.
        /// </summary>
        public SelectDialogViewModel(IList<SelectBuilderObject> objects, ISelectPropertiesOverrider selectPropertiesOverrider)
        {
            _datasourceObjects = objects;
            _selectPropertiesOverrider = selectPropertiesOverrider;
            _helpService = new HelpService(connectorMetadataService);
            _selectedFields = new ObservableCollection<SelectBuilderField>();
            _selectedFields.CollectionChanged += _selectedFields_CollectionChanged;

            FieldFormatTypes = new List<FieldFormatType>
                            {
                                new FieldFormatType{FieldOrder = FieldOrder.OriginalOrder, FieldOrderDescription = LocalizableResourcesUI.SelectDialogSort_OriginalOrderText},
                                new FieldFormatType{FieldOrder = FieldOrder.TextOrder, FieldOrderDescription = LocalizableResourcesUI.SelectDialogSort_AlphabeticallOrderText}
                            };
            FieldFormatSelected = FieldFormatTypes[0];
        }

        /// <summary>
        /// Constructor for the purpose of testing.
        /// </summary>
        public SelectDialogViewModel(HelpService helpService)
        {
        }
        /// <summary>
        /// These three commands are created by InitializeCommands.
        /// </summary>
        public ICommand Accept { get; private set; }
        public ICommand ShowHelp { get; private set; }
        public ICommand Preview { get; private set; }

        public IList<FieldFormatType>FieldFormatTypes
        {
            get { return _fieldFormatTypes; }
            set
            {
                _fieldFormatTypes = value;
                OnPropertyChanged("FieldFormatTypes");
            }
        }

        public FieldFormatType FieldFormatSelected
        {
            get
            {
                return _fieldFormatSelected;
            }
            set 
            {
                _fieldFormatSelected = value;
                OnPropertyChanged("FieldFormatSelected");
                OnPropertyChanged("FieldsOfSelectedDataSourceObject");
            }            
        }

        /// <summary>
        /// Flattened, ordered collection of fields in the selected object
        /// </summary>
        public IList<SelectBuilderField> Fields
        {
            get
            {
                return this.fields;
            }
            private set
            {
                this.fields = value;
                OnPropertyChanged("Fields");
            }
        }

        public IList<SelectBuilderField> FieldsOfSelectedDataSourceObject
        {
            get
            {
                // Where(f => true) only gives an IEnumerable so OrderBy can be applied
                // conditionally. An object whose Fields failed to load shows no fields.
                var selectedObjectFields = SelectedDataSourceObject?.Fields != null ? SelectedDataSourceObject.Fields.Where(f => true) : new List<SelectBuilderField>();

                // Alphabetical order sorts by DisplayName. For example, fields "Zip" and "Age"
                // appear as "Age", "Zip", while original order keeps the sequence from the
                // metadata.
                if (FieldFormatSelected.FieldOrder == FieldOrder.TextOrder)
                {
                    selectedObjectFields = selectedObjectFields.OrderBy(f => f.DisplayName);
                }

                // Builds a new list on every read, so bindings receive a fresh, separately sorted
                // copy each time the property change is raised.
                return selectedObjectFields.ToList();     
            }
        }

        public SelectBuilderObject SelectedDataSourceObject
        {
            get
            {
                return _selectedDataSourceObject;
            }
            set
            {
                // The new object is stored at once. Its fields are loaded only if Fields is still
                // null, which means LoadObjects did not prefill them and no earlier selection
                // loaded them.
                _selectedDataSourceObject = value;
                
                RunLongOperation(() =>
                {
                    if (_selectedDataSourceObject != null && _selectedDataSourceObject.Fields == null)
                    {
                        this.LoadFields(_selectedDataSourceObject);
                    }
                    
                    // Change notifications are raised only after loading, so the view reads the
                    // object and its fields together.
                    this.OnPropertyChanged("SelectedDataSourceObject");
                    this.OnPropertyChanged("FieldsOfSelectedDataSourceObject");
                },
                (ex) =>
                {
                    // If GetFields throws, the object's Fields stays null. The field list then
                    // shows empty, and selecting the same object again retries the load.
                    LogAndShowError(ex, "Error loading fields.");
                    this.OnPropertyChanged("FieldsOfSelectedDataSourceObject");
                });
            }
        }

        public bool IncludePrecedingLoad
        {
            get
            {
                return this.includePrecedingLoad;
            }
            set
            {
                // Only an actual change regenerates the texts. Turning the option on adds the LOAD
                // prefix to the script only when a select statement exists.
                if (this.includePrecedingLoad != value)
                {
                    this.includePrecedingLoad = value;
                    this.OnPropertyChanged("IncludePrecedingLoad");
                    this.UpdateQueryText();
                    UpdateRawQueryText(true);
                }
            }
        }

        public bool IsPrecedingLoadVisible
        {
            get
            {
                return this.isPrecedingLoadVisible;
            }
            set
            {
                this.isPrecedingLoadVisible = value;
                this.OnPropertyChanged("IsPrecedingLoadVisible");
            }
        }

        public bool ShowDescriptions
        {
            get
            {
                return this.showDescriptions;
            }
            set
            {
                if (this.showDescriptions != value)
                {
                    this.showDescriptions = value;
                    this.OnPropertyChanged("ShowDescriptions");
                    // Descriptions are fetched here only after LoadObjects has stored its
                    // arguments, which happens only when DeferTableDescriptionLoad is set, and
                    // only if they have not been loaded yet.
                    if (this.showDescriptions && !this.descriptionsLoaded && this.currentloadObjectConnectionProperties != null && this.currentloadObjectGetTableMetadataParameters != null)
                    {
                        this.LoadObjectDescriptions(this.currentloadObjectConnectionProperties, this.currentloadObjectGetTableMetadataParameters);
                    }
                }
            }
        }

        public bool IsShowDescriptionsVisible
        {
            get
            {
                return this.isShowDescriptionsVisible;
            }
            set
            {
                this.isShowDescriptionsVisible = value;
                this.OnPropertyChanged("IsShowDescriptionsVisible");
            }
        }

        public bool GeneratesCustomLoadStatement
        {
            get { return generatesCustomLoadStatement; }
            set
            {
                // When true, DoAccept passes the script through BuildWithGeneratedLoad before it
                // calls the accept delegate.
                generatesCustomLoadStatement = value;
                OnPropertyChanged("GeneratesCustomLoadStatement");
            }
        }

        public string QueryText
        {
            get
            {
                if (string.IsNullOrEmpty(currentQueryText))
                {
                    // The script is regenerated without raising a change event, so reading the
                    // property never triggers notifications. If the user clears the editor, the
                    // next read rebuilds the script from the selected fields.
                    UpdateQueryText(firePropertyChange: false);
                }

                return currentQueryText;
            }
            set
            {
                // User edits are stored exactly as typed and raise no QueryText change. Only the
                // Preview command's can-execute state is refreshed.
                currentQueryText = value;
                UpdateCanPreviewState();
            }
        }

        /// <summary>
        /// Cache for the query used by preview and editor commands. Null or empty makes the
        /// read-only path of RawQueryText rebuild it.
        /// </summary>
        private string rawQueryText = null;

        public string RawQueryText
        {
            get
            {
                string retRawQuery = string.Empty;

                if (!IsSelectReadonly)
                {
                    // Editable scripts are previewed as typed, minus any leading LOAD statements.
                    // The result is also cached in rawQueryText, so a later switch to read-only mode
                    // still has a value to return.
                    retRawQuery = rawQueryText = SelectDialogViewModel.StripLoadStatement(currentQueryText);
                    return retRawQuery;
                }

                // In read-only mode the cache is rebuilt from the selected fields only when it is
                // empty. Otherwise it is kept current by UpdateRawQueryText whenever the selection
                // changes.
                if (string.IsNullOrEmpty(rawQueryText))
                {
                    UpdateRawQueryText(firePropertyChange: false);
                }

                return rawQueryText;
            }
        }

        /// <summary>
        /// Builds the preview form of the query from the selected object's table key and the full
        /// names of the selected fields. The default rows value of -1 is passed to BuildForPreview
        /// unchanged, and DoPreview passes the preview row limit instead. With no object selected,
        /// the cache becomes an empty string.
        /// </summary>
        private void UpdateRawQueryText(bool firePropertyChange = true, int rows = -1)
        {
            string rawQuery = string.Empty;

            if (SelectedDataSourceObject != null)
            {
                SelectedFieldsInfo selectFieldsInfo = new SelectedFieldsInfo(SelectedDataSourceObject.TableMetadata.Key,
                    _selectedFields.Select(f => new SelectedFieldInfo(f.FieldMetadata.FullName, null)), null);
                rawQuery = queryBuilderService.BuildForPreview(sourceInfoMetadata, SelectedDataSourceObject.TableMetadata, selectFieldsInfo, SelectedDataSourceObject.TableMetadata.TableQualifiers, rows);
            }
            rawQueryText = rawQuery;
            if (firePropertyChange)
            {
                OnPropertyChanged("RawQueryText");
            }
        }

        public ObservableCollection<SelectBuilderField> SelectedFields 
        {
            get
            {
                return _selectedFields;
            }
            set
            {
                // The change handler moves from the old collection to the new one.
                _selectedFields.CollectionChanged -= _selectedFields_CollectionChanged;
                // The new collection must not be null, because it is dereferenced here to attach
                // the handler.
                _selectedFields = value;               
                _selectedFields.CollectionChanged += _selectedFields_CollectionChanged;
                UpdateQueryText();
                UpdateRawQueryText(true);
            }
        }

        public IList<SelectBuilderObject> DatasourceObjects
        {
            get
            {
                return _datasourceObjects;
            }
            set
            {
                _datasourceObjects = value;
                OnPropertyChanged("DatasourceObjects");
            }
        }

        public List<PropertyModel> RequiredSelectProperties { get; private set; }
        public SelectPrerequisiteType SelectPrerequisiteType { get; private set; }
        public bool IsSelectReadonly { get; private set; }
        public bool DeferTableDescriptionLoad { get; private set; }

        public bool HasRequiredSelectProperties
        {
            get
            {
                // False both before Initialize has run, when the list is still null, and when the
                // connector defines no required properties.
                return this.RequiredSelectProperties != null && this.RequiredSelectProperties.Count > 0;
            }
        }

        public PreviewDataViewModel PreviewViewModel { get; private set; }

        /// <summary>
        /// Commands to be shown in the UI
        /// </summary>
        public List<CommandViewModel> SelectScriptCommands { get; private set; }

        /// <summary>
        /// Must be called before the dialog is used, since it assigns the connection, the accept
        /// delegate and every configuration-derived property. The first dependency level of
        /// property items and the object list are loaded through RunLongOperation at the end.
        /// </summary>
        public void Initialize(IConnectionProperties connectionPropertiesInstance, SelectDialogOptions dialogOptions, Action<bool?> acceptDelegate)
        {
            connectionProperties = connectionPropertiesInstance;
            _acceptDelegate = acceptDelegate;
            IsPrecedingLoadVisible = queryBuilderService.ShowIncludeLoadStatement(connectionProperties);
            IsShowDescriptionsVisible = dialogOptions.ShowDescriptionsVisible;
            // On the first call no objects have been loaded and no load arguments are stored, so
            // this only records the choice. LoadObjects then acts on it.
            ShowDescriptions = dialogOptions.ShowDescriptionsDefault;
            GeneratesCustomLoadStatement = queryBuilderService.GeneratesCustomLoadStatement(connectionProperties);

            SelectPrerequisiteType selectPrerequisiteType;
            // Gets the required property definitions for the connection's SetKey and, through the
            // out parameter, the prerequisite type.
            var allRequiredSelectProperties = connectorMetadataService.GetRequiredSelectProperties(connectionProperties.SetKey, out selectPrerequisiteType);

            // Override works on the definitions before they are wrapped, and the wrapping below
            // reads the same list.
            _selectPropertiesOverrider.Override(allRequiredSelectProperties, connectionProperties);

            // Select is lazy, so InitializeViewModel runs once for each property when the List
            // constructor on the next line enumerates it.
            var viewModels = allRequiredSelectProperties.Select(InitializeViewModel);
            RequiredSelectProperties = new List<PropertyModel>(viewModels);
            SelectPrerequisiteType = selectPrerequisiteType;

            // Each model reports its changes to PropertyModelPropertyChanged, which acts only on
            // Value changes.
            RequiredSelectProperties.ForEach(pm => pm.RegisterPropertyChange(PropertyModelPropertyChanged));

            var sourceConfig = connectorMetadataService.GetSourceConfiguration(connectionProperties.SetKey);
            // When AllowSelectEdit is false, RawQueryText and DoPreview build their query from the
            // selected fields instead of from the typed script.
            IsSelectReadonly = !sourceConfig.AllowSelectEdit;
            DeferTableDescriptionLoad = sourceConfig.DeferTableDescriptionLoad;
            // Each configured script command becomes a CommandViewModel, and running it goes to
            // SelectScriptCommandHandler.
            SelectScriptCommands = sourceConfig.SelectScriptCommands.Select(cmd =>
                new CommandViewModel(cmd.Id, cmd.DisplayName, cmd.Description, SelectScriptCommandHandler, cmd.IsEnabled, cmd.IsVisible))
                .ToList();

            // Records the dispatcher of the thread that calls Initialize, so Initialize is
            // expected to run on the view's thread.
            CurrentViewDispatcher = Dispatcher.CurrentDispatcher;

            RunLongOperation(() =>
            {
                // Update the in memory value of the object to reflect selected property values. 
                // Necessary for the object to interoperate with other services like queryBuilder.                                        
                editorController.UpdatePropertyModels(RequiredSelectProperties);

                this.sourceInfoMetadata = sourceMetadataService.GetSourceInfoMetadata(connectionProperties);

                // Uses the dependency index of the first property in the list, not the smallest
                // one. With indices 0, 0, 1, the two index-0 properties load their items now, and
                // the index-1 property loads after one of them changes.
                var startingDependencyIndex = RequiredSelectProperties.Any() ? RequiredSelectProperties.First().DependencyIndex : 0;
                RequiredSelectProperties.Where(pm => pm.DependencyIndex == startingDependencyIndex).ToList().ForEach((LoadItems));

                // The objects are loaded after the items, since LoadItems clears the object list.
                bool isValid;
                // Objects are loaded only when every required property already has a value, for
                // example values restored from the connection properties by LoadItems.
                var parameters = GetSelectValues(out isValid);
                if (isValid)
                    LoadObjects(parameters);
            },
            (ex) =>
            {
                LogAndShowError(ex, "Error loading property items.");
            });
        }

        /// <summary>
        /// Removes leading statements that start with "LOAD ". For example, "LOAD a, b; SELECT a, b
        /// FROM t;" becomes "SELECT a, b FROM t;". The prefix check is case-sensitive, so "load "
        /// is kept. A LOAD with no semicolon, or whose only semicolon is the last character, is
        /// returned trimmed but otherwise unchanged.
        /// </summary>
        public static string StripLoadStatement(string fullStatement)
        {
            // Strip LOAD ... statement from SELECT 
            var retVal = fullStatement.Trim();

            while(retVal.StartsWith("LOAD "))
            {
                var breakPoint = retVal.IndexOf(';');
                if (breakPoint == -1 || breakPoint == retVal.Length-1)
                {
                    break;
                }
                retVal = retVal.Substring(breakPoint + 1).Trim();
            }

            return retVal;
        }

        private void SelectScriptCommandHandler(CommandViewModel commandViewModel)
        {
            RunLongOperation(() =>
            {
                IUserNotificationInfo message;
                // RawQueryText is read at this point, so the command receives the stripped typed
                // text in editable mode and the field-based query in read-only mode. The updates
                // returned by the command are then applied to the properties.
                var commandUpdates = editorController.ExecuteCommand(commandViewModel.Id, new SelectDialogCommandParameters(connectionProperties, RawQueryText), out message);
                editorController.ApplyPropertyUpdates(commandUpdates);

                // SelectDialog is a dialog with Modal=true removed.
                // The result of this is that we can't set Owner of MessageBox and fails on Show 
                // for message strings having over about 130 characters.

                if (message != null && !_isViewClosed)
                    ExecuteInUIThread(() => MessageBox.Show(message.Description, message.Title));
                    
            });
        }

        /// <summary>
        /// Called when the view closes. After this, errors are still logged, but no message boxes
        /// are shown.
        /// </summary>
        public void SetViewClosed() 
        {
            this._isViewClosed = true;
        }

        private void PropertyModelPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Other notifications from the property models, such as option list or selection
            // changes, are ignored.
            if (propertyChangedEventArgs.PropertyName != "Value")
            {
                return;
            }

            var changedProperty = sender as PropertyModel;
            this.RunLongOperation(() =>
            {
                if (changedProperty != null)
                {
                    // Only properties at a later dependency level are reloaded. Changing an
                    // index-0 value refreshes the items of levels 1 and 2, while other index-0
                    // properties keep theirs. Each reload also empties the object list.
                    RequiredSelectProperties.Where(
                        (pm) => (pm.DependencyIndex > changedProperty.DependencyIndex))
                        .ToList()
                        .ForEach(LoadItems);
                }
                      
                bool isValid;
                var parameters = GetSelectValues(out isValid);
                if (isValid)
                {
                    this.LoadObjects(parameters);
                    return;
                }
                    
                // Null, as opposed to the empty list set by ClearObjectsList, marks that the
                // required values are incomplete.
                this.DatasourceObjects = null;
            }, (ex) =>
            {
                LogAndShowError(ex, "Error loading objects.");
            });
        }

        private void _selectedFields_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Order matters: the script is rebuilt before the raw query, and the Preview command
            // reads the raw query last through CanDoPreview.
            UpdateQueryText();
            UpdateRawQueryText(true);
            UpdateCanPreviewState();
        }

        private void UpdateCanPreviewState()
        {
            (Preview as DynamicCommand).RaiseCanExecuteChanged();
        }

        private void InitializeCommands()
        {
            // Accept and ShowHelp can always run. Preview is enabled only while CanDoPreview
            // returns true.
            Accept = new DynamicCommand(
                (x) => DoAccept(),
                (x) => true
            );

            ShowHelp = new DynamicCommand(
                (x) => _helpService.ShowHelp("SelectDialog"),
                (x) => true
            );

            Preview = new DynamicCommand(
                (x) => DoPreview(),
                (x) => CanDoPreview()
            );
        }

        /// <summary>
        /// Handles only select-type property models. Options for a non-static model are fetched
        /// using whatever values are currently filled in, even if some are missing. In every case,
        /// the selection is then restored from the stored connection properties.
        /// </summary>
        private void LoadItems(PropertyModel pm)
        {
            var selectViewModel = pm as Models.SelectPropertyModel;
            if (selectViewModel != null)
            {
                if (!selectViewModel.IsStaticCollection)
                {
                    bool isValid;
                    var parameters = this.GetSelectValues(out isValid);

                    // The object list is emptied before new options arrive, since objects loaded
                    // for the old values no longer apply.
                    this.ClearObjectsList();

                    var items = this.sourceMetadataService.GetItemsByProperty(this.connectionProperties,
                        parameters, selectViewModel.Name);
                    if (items != null)
                    {
                        // Each option is a tuple of the item's Value and its Name, and the
                        // selection lookup below matches on the Value.
                        ExecuteInUIThread(() => selectViewModel.SetOptions(items.Select(x => 
                            new Tuple<string, string>(x.Value, x.Name))));
                    }
                }                
                
                // Matches the stored property with the same name, or one whose MetadataTag
                // contains that name, but only if it has a value.
                Func<Property, bool> p = (property) => 
                    (property.Name == selectViewModel.Name || 
                    property.MetadataTag.Contains(selectViewModel.Name)) 
                    && property.Value != null;

                var result = this.connectionProperties.PropertiesList.FirstOrDefault(p);

                if (result != null)
                {
                    // Takes the option whose value equals the stored value. If no option matches,
                    // FirstOrDefault yields null and the selection is cleared.
                    ExecuteInUIThread(() =>
                        selectViewModel.SelectedValue = selectViewModel.Options.FirstOrDefault(tuple => tuple.Item1 == result.Value));
                }
            }
        }


        private void ClearObjectsList()
        {
            // Writes the field directly and raises the change itself, giving an empty list rather
            // than null.
            this._datasourceObjects = new SelectBuilderObject[]{};
            this.OnPropertyChanged("DatasourceObjects");
        }

        /// <summary>
        /// Builds one object per table returned for the current values, using the table name both
        /// as its name and as its display name. When a table already carries its fields, they are
        /// copied in, so selecting that object later does not call GetFields.
        /// </summary>
        private void LoadObjects(Dictionary<string, object> parameters)
        {
            IEnumerable<TableInfo> tables = null;
            GetTableMetadataParameters getTableMetadataParameters = GetTableMetadataParameters.Create(parameters);
            descriptionsLoaded = false;
            tables = this.sourceMetadataService.GetTables(connectionProperties, getTableMetadataParameters);
            this._datasourceObjects = new List<SelectBuilderObject>();

            SelectBuilderObject sbo;
            foreach (TableInfo table in tables)
            {
                sbo = new SelectBuilderObject()
                {
                    ObjectName = table.TableName,
                    ObjectDisplayName = table.TableName,
                    ObjectDescription = table.Description,
                    TableMetadata = table
                };

                if (table.HasFieldsPopulated)
                {
                    SetSelectBuilderFieldsFromFieldInfos(sbo, table.Fields);
                }

                this._datasourceObjects.Add(sbo);
            }
            // A single change notification is raised after the whole list is built.
            this.OnPropertyChanged("DatasourceObjects");

            // With deferred descriptions, the arguments are kept for a later ShowDescriptions
            // toggle. They are fetched now only if descriptions are already shown.
            if (DeferTableDescriptionLoad)
            {
                currentloadObjectConnectionProperties = connectionProperties;
                currentloadObjectGetTableMetadataParameters = getTableMetadataParameters;

                if (ShowDescriptions)
                {
                    LoadObjectDescriptions(connectionProperties, getTableMetadataParameters);
                }
            }
        }

        /// <summary>
        /// Works only when the metadata service also implements ITableDescriptionsService.
        /// Otherwise it returns without setting descriptionsLoaded.
        /// </summary>
        private void LoadObjectDescriptions(IConnectionProperties connectionProperties, GetTableMetadataParameters getTableMetadataParameters)
        {
            var tableDescriptionService = this.sourceMetadataService as ITableDescriptionsService;
            if (tableDescriptionService == null)
                return;

            RunLongOperation(() =>
            {
                var tableDescriptions = tableDescriptionService.GetTableDescriptions(connectionProperties, getTableMetadataParameters);
                
                // Iterates a copy of the current object list. Descriptions replace those of
                // objects whose ObjectName is a key in the returned map, and other objects keep
                // their own.
                var datasourceObjects = _datasourceObjects.ToList();
                foreach (var dataSourceObject in datasourceObjects) 
                {
                    if (tableDescriptions.ContainsKey(dataSourceObject.ObjectName)) 
                    {
                        dataSourceObject.ObjectDescription = tableDescriptions[dataSourceObject.ObjectName];
                    }
                }

                // Set only after every matching description has been applied. A failure leaves the
                // flag false, so a later toggle of ShowDescriptions tries again.
                this.descriptionsLoaded = true;
            });            
        }

        private void LoadFields(SelectBuilderObject selectBuilderObject)
        {
            bool isParamsValid;
            // The current property values are used even when incomplete, because the validity flag
            // is not checked.
            var propertyValues = this.GetSelectValues(out isParamsValid);
            var parameters = GetFieldMetadataParameters.Create(propertyValues); 

            parameters.TableName = selectBuilderObject.ObjectName;
            parameters.TableKey = selectBuilderObject.TableMetadata.Key;
            // Copies the table qualifiers into a new list. Null qualifiers stay null.
            parameters.TableQualifiers = selectBuilderObject.TableMetadata.TableQualifiers != null ? selectBuilderObject.TableMetadata.TableQualifiers.ToList() : null;
            var fields = this.sourceMetadataService.GetFields(this.connectionProperties, parameters);

            SetSelectBuilderFieldsFromFieldInfos(selectBuilderObject, fields);
        }

        private void SetSelectBuilderFieldsFromFieldInfos(SelectBuilderObject selectBuilderObject, IEnumerable<FieldInfo> fieldInfoList)
        {
            // Replaces any earlier field list. Each field keeps its metadata, whose FullName the
            // query builders use and which the LOAD statement builder receives.
            selectBuilderObject.Fields = new List<SelectBuilderField>();

            foreach (var fieldInfo in fieldInfoList)
            {
                selectBuilderObject.Fields.Add(new SelectBuilderField()
                {
                    DisplayName = fieldInfo.Name,
                    Name = fieldInfo.Name,
                    FieldMetadata = fieldInfo
                });
            }
        }

        /// <summary>
        /// Overwrites currentQueryText, which discards any text the user typed. The LOAD prefix is
        /// added only when a select statement was produced, and it is separated from the statement
        /// by one blank line.
        /// </summary>
        private void UpdateQueryText(bool firePropertyChange = true)
        {
            string generatedQuery = CreateQueryText();
            if (!String.IsNullOrEmpty(generatedQuery) && IncludePrecedingLoad)
            {
                string precedingLoadText = CreatePrecedingLoadText();
                generatedQuery = $"{precedingLoadText}{Environment.NewLine}{Environment.NewLine}{generatedQuery}";
            }
            currentQueryText = generatedQuery;
            if (firePropertyChange)
            {
                OnPropertyChanged("QueryText");
            }
        }

        private string CreateQueryText()
        {
            string generatedQuery = string.Empty;
                        

            // Without selected fields or a selected object, the result is an empty string, and so
            // is the script.
            if (this._selectedFields.Any() && SelectedDataSourceObject != null)
            {
                var selectFieldsInfo =
                    new SelectedFieldsInfo(SelectedDataSourceObject.TableMetadata.Key,
                                           this._selectedFields.Select(f => new SelectedFieldInfo(f.FieldMetadata.FullName, null)), null);

                generatedQuery = queryBuilderService.Build(sourceInfoMetadata, SelectedDataSourceObject.TableMetadata, selectFieldsInfo, SelectedDataSourceObject.TableMetadata.TableQualifiers, false, true);
            }

            return generatedQuery;
        }

        private string CreatePrecedingLoadText()
        {
            string generatedQuery = string.Empty;

            // Builds the LOAD statement from the metadata of the selected fields. With no fields
            // selected, the result is empty.
            if (this._selectedFields.Any())
            {
                IEnumerable<FieldInfo> selectedFields =
                                           this._selectedFields.Select(f => f.FieldMetadata);

                generatedQuery = new LoadStatementBuilderService().Build(selectedFields, new List<string>(), true);
            }

            return generatedQuery;
        }


        /// <summary>
        /// Walks the required properties in order and stops at the first empty value, so the result
        /// holds only the properties before that one. For example, values A="x", B="", C="y" give
        /// {A: x} with isValid false.
        /// </summary>
        private CustomParametersDictionary GetSelectValues(out bool isValid)
        {
            CustomParametersDictionary parameters = new CustomParametersDictionary();
            isValid = true;
            foreach (var propertyModel in this.RequiredSelectProperties)
            {
                if (string.IsNullOrEmpty(propertyModel.Value))
                {
                    isValid = false;
                    break;
                }
                parameters.Add(propertyModel.Name, propertyModel.GetValueAsObject());
            }

            return parameters;
        }
        
        private void DoAccept()
        {
            try
            {
                if (GeneratesCustomLoadStatement)
                {
                    // Reading QueryText here may regenerate the script first if it is empty. The
                    // rewritten script replaces it before the delegate runs.
                    QueryText = queryBuilderService.BuildWithGeneratedLoad(connectionProperties, sourceInfoMetadata, null, QueryText, null, false);
                }
                if (_acceptDelegate != null)
                {
                    _acceptDelegate(true);
                }
            }
            catch (Exception ex)
            {
                // If building the script or the accept delegate throws, the message is shown as a
                // script error. When the build fails, the delegate is not called.
                MessageBox.Show(ex.Message, "Script error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DoPreview()
        {
            RunLongOperation(() =>
            {               
                var queryText = string.Empty;

                // In editable mode the preview uses the typed script without its LOAD statements,
                // and that text is also stored in the cache.
                if (!IsSelectReadonly)
                {
                    queryText = rawQueryText = SelectDialogViewModel.StripLoadStatement(currentQueryText);
                }

                // The row-limited preview query is built through rawQueryText, which is then cleared so
                // RawQueryText rebuilds the full query for the script and commands.
                if (string.IsNullOrEmpty(queryText))
                {
                    UpdateRawQueryText(firePropertyChange: false, rows: PreviewViewModel.MaxRowCount);                     
                    queryText = rawQueryText;
                    rawQueryText = null;
                }

                PreviewViewModel.Preview(connectionProperties, queryText);
            },
            (ex) =>
            {
                LoggingService.GetLog().Error("An error occurred previewing the data", ex.GetBaseException());

                if (!_isViewClosed)
                    MessageBox.Show(ex.GetBaseException().Message, LocalizableResourcesUI.PreviewErrorTitle);
            });
        }

        /// <summary>
        /// Allows preview when a raw query exists or, failing that, when any field is selected.
        /// Reading RawQueryText here may refresh the cache: editable mode stores the stripped text,
        /// and read-only mode rebuilds an empty cache.
        /// </summary>
        private bool CanDoPreview()
        {
            if (!string.IsNullOrWhiteSpace(RawQueryText))
            {
                return true;
            }
            if (SelectedFields == null || !SelectedFields.Any())
            {
                return false;
            }
            return true;
        }

        private PropertyModel InitializeViewModel(Property property)
        {
            // Gets an editing model for the property from the adapter. Commands raised by that
            // model are sent to DoExecuteCommand.
            var viewModel = this.propertiesEditingAdapter.GetEditingModel(property, false);
            viewModel.ExecuteCommandHandlerDelegate = DoExecuteCommand;

            return viewModel;
        }

        private void DoExecuteCommand(PropertyModel propertyModel, CommandViewModel commandViewModel)
        {
            RunLongOperation(() =>
            {
                IUserNotificationInfo userMessage;
                // Runs the same command flow as SelectScriptCommandHandler. Here, though, the
                // message box is shown directly rather than through ExecuteInUIThread, and
                // failures are logged and reported.
                var commandUpdates = editorController.ExecuteCommand(commandViewModel.Id, new SelectDialogCommandParameters(connectionProperties, RawQueryText), out userMessage);
                editorController.ApplyPropertyUpdates(commandUpdates);

                // SelectDialog is a dialog with Modal=true removed.
                // The result of this is that we can't set Owner of MessageBox and fails on Show 
                // for message strings having over about 130 characters.

                if (userMessage != null && !_isViewClosed)
                    MessageBox.Show(userMessage.Description, userMessage.Title);

            },
            (ex) =>
            {
                LoggingService.GetLog().Error($"An error occurred executing command {commandViewModel.Id}", ex.GetBaseException());
                
                if (!_isViewClosed)
                    MessageBox.Show(ex.GetBaseException().Message, "Error");
            });
        }

        private void LogAndShowError(Exception ex, string message)
        {
            // Logs the base exception. Unless the view is closed, it shows the caller's message, a
            // blank line, then the base exception's message, for example "Error loading fields."
            // followed by the underlying error text.
            LoggingService.GetLog().Error(message, ex.GetBaseException());

            if (!_isViewClosed)
                MessageBox.Show($"{message} {Environment.NewLine}{Environment.NewLine}{ex.GetBaseException().Message}", "Error");
        }
    }
}
