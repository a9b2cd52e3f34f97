/*
 * Backs a dialog where the user fills in required select properties, picks tables from a hierarchy
 * and ticks fields to build a query. Initialize gets source info and the required properties,
 * wraps them in property models and subscribes to their Value changes. Once every required
 * property has a value, LoadObjects fetches the table hierarchy into HTables. The HTables setter,
 * IncludePrecedingLoad and the Changed event of each table built from the hierarchy all lead to
 * UpdateQueryText, which rebuilds the query from the first root table and refreshes the Preview
 * command. Initialize must run before property changes, previews or commands, since they read
 * state that it sets.
 */
using Unity;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Metadata;
using LormeNix.Common.Properties;
using LormeNix.Common.Services;
using LormeNix.Common.Utilities;
using LormeNix.Common.Windows.Models;
using LormeNix.Common.Windows.Select;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace LormeNix.Common.Windows.Select
{
    public class SelectTreeDialogViewModel : ViewModelBase, ISelectDialogViewModel
    {
        #region Fields

        private readonly ISourceMetadataService sourceMetadataService;
        private readonly IConnectorMetadataService connectorMetadataService;
        private readonly IQueryBuilderService queryBuilderService;
        private readonly IPropertiesEditingAdapter propertiesEditingAdapter;
        private readonly IEditorController editorController;

        /// <summary>
        /// Set only in Initialize. LoadItems, LoadObjects, CreateQueryText, RawQueryText and
        /// DoPreview all read it.
        /// </summary>
        private IConnectionProperties connectionProperties;
        private HierarchicalTableVm _selectedDataSourceObject;
        private SourceInfoMetadata sourceInfoMetadata;

        /// <summary>
        /// Root tables of the loaded hierarchy; the query text and the preview read only element 0.
        /// It is null until objects load, and again after a required value is cleared.
        /// </summary>
        private IList<HierarchicalTableVm> _datasourceObjects;
        private IList<FieldFormatType> _fieldFormatTypes;
        private FieldFormatType _fieldFormatSelected;
        /// <summary>
        /// Callback passed to Initialize. DoAccept invokes it with true and does nothing when it is
        /// null.
        /// </summary>
        private Action<bool?> _acceptDelegate;
        /// <summary>
        /// Filled by UpdateQueryText and returned unchanged by QueryText, so it stays null until
        /// the first update.
        /// </summary>
        private string _queryText;

        private bool includePrecedingLoad;

        /// <summary>
        /// Starts true; Initialize overwrites it with the query builder's answer for the
        /// connection.
        /// </summary>
        private bool isPrecedingLoadVisible = true;
        private readonly ISelectPropertiesOverrider _selectPropertiesOverrider;
        private readonly HelpService _helpService;

        #endregion Fields

        #region Constructor

        /// <summary>
        /// Constructor chosen by the Unity container; the editor controller is resolved by its
        /// registered name.
        /// </summary>
        [InjectionConstructor]
        public SelectTreeDialogViewModel(
            ISourceMetadataService sourceMetadataService,
            IConnectorMetadataService connectorMetadataService,
            IQueryBuilderService queryBuilderService,
            IPropertiesEditingAdapter propertiesEditingAdapter,
            PreviewDataViewModel previewDataViewModel,
            [Dependency(RegisteredTypeNames.SelectEditorController)] IEditorController editorController,
            ISelectPropertiesOverrider selectPropertiesOverrider)
        {
            this.sourceMetadataService = sourceMetadataService;
            this.connectorMetadataService = connectorMetadataService;
            this.queryBuilderService = queryBuilderService;
            this.propertiesEditingAdapter = propertiesEditingAdapter;
            this.editorController = editorController;
            _selectPropertiesOverrider = selectPropertiesOverrider;
            _helpService = new HelpService(connectorMetadataService);

            FieldFormatTypes = new List<FieldFormatType>()
            {
                new FieldFormatType(){ FieldOrder = FieldOrder.OriginalOrder, FieldOrderDescription = LocalizableResourcesUI.SelectDialogSort_OriginalOrderText},
                new FieldFormatType(){ FieldOrder = FieldOrder.TextOrder, FieldOrderDescription = LocalizableResourcesUI.SelectDialogSort_AlphabeticallOrderText}
            };
            // Index 0 is original order, so that is the default sort. Commands are created next
            // because the SelectedDataSourceObject setter and UpdateQueryText cast Preview to
            // DynamicCommand.
            FieldFormatSelected = FieldFormatTypes[0];

            // Setup commands
            InitializeCommands();

            PreviewViewModel = previewDataViewModel;
        }

        /// <summary>
        /// Takes a ready-made table list and sets up the sort options, but no services or commands.
        /// </summary>
        public SelectTreeDialogViewModel(IList<HierarchicalTableVm> objects, ISelectPropertiesOverrider selectPropertiesOverrider)
        {
            _datasourceObjects = objects;
            _selectPropertiesOverrider = selectPropertiesOverrider;
            _helpService = new HelpService(connectorMetadataService);
            FieldFormatTypes = new List<FieldFormatType>()
            {
                new FieldFormatType(){ FieldOrder = FieldOrder.OriginalOrder, FieldOrderDescription = LocalizableResourcesUI.SelectDialogSort_OriginalOrderText},
                new FieldFormatType(){ FieldOrder = FieldOrder.TextOrder, FieldOrderDescription = LocalizableResourcesUI.SelectDialogSort_AlphabeticallOrderText}
            };
            FieldFormatSelected = FieldFormatTypes[0];
        }

        /// <summary>
        /// Stores only the overrider; every other field keeps its default.
        /// </summary>
        public SelectTreeDialogViewModel(ISelectPropertiesOverrider selectPropertiesOverrider)
        {
            _selectPropertiesOverrider = selectPropertiesOverrider;
        }

        #endregion Constructor

        #region Properties

        public ICommand Accept { get; private set; }

        public ICommand ShowHelp { get; private set; }

        public ICommand Preview { get; private set; }

        #region Field/Value Formatting

        public IList<FieldFormatType> FieldFormatTypes
        {
            get { return _fieldFormatTypes; }
            set
            {
                _fieldFormatTypes = value;
                OnPropertyChanged("FieldFormatTypes");
            }
        }

        /// <summary>
        /// Also raises a change for FieldsOfSelectedDataSourceObject, because that list is
        /// recomputed from the sort choice on every read.
        /// </summary>
        public FieldFormatType FieldFormatSelected
        {
            get { return _fieldFormatSelected; }
            set
            {
                _fieldFormatSelected = value;
                OnPropertyChanged("FieldFormatSelected");
                OnPropertyChanged("FieldsOfSelectedDataSourceObject");
            }
        }

        #endregion Field/Value Formatting

        /// <summary>
        /// Computed on each get. With no selected table it is empty; with TextOrder the fields are
        /// sorted by DisplayName, otherwise they keep the table's order. A new list is returned
        /// each time.
        /// </summary>
        public IList<HierarchicalTableFieldVm> FieldsOfSelectedDataSourceObject
        {
            get
            {
                var fields = SelectedDataSourceObject == null
                    ? new HierarchicalTableFieldVm[0]
                    : SelectedDataSourceObject.Fields.Where(f => true);

                if (FieldFormatSelected.FieldOrder == FieldOrder.TextOrder)
                {
                    fields = fields.OrderBy(f => f.DisplayName);
                }

                return fields.ToList();
            }
        }

        /// <summary>
        /// A table whose Fields is null triggers a field load. A failure is logged and shown in a
        /// message box, not thrown, and the change notifications still run afterwards.
        /// </summary>
        public HierarchicalTableVm SelectedDataSourceObject
        {
            get { return _selectedDataSourceObject; }
            set
            {
                _selectedDataSourceObject = value;

                if (_selectedDataSourceObject != null && _selectedDataSourceObject.Fields == null)
                {
                    try
                    {
                        LoadFields(_selectedDataSourceObject);
                    }
                    catch (Exception ex)
                    {
                        LoggingService.GetLog().Error("Error setting SelectedDataSourceObject", ex.GetBaseException());
                        // In the format, {0} is a line break, {1} the innermost exception message
                        // and {2} the table name.
                        MessageBox.Show(string.Format("Error loading fields for {2}. {0}{0}{1}", Environment.NewLine, ex.GetBaseException().Message, _selectedDataSourceObject.Name), "Error");
                    }
                }
                OnPropertyChanged("SelectedDataSourceObject");
                OnPropertyChanged("FieldsOfSelectedDataSourceObject");
                ((DynamicCommand)Preview).RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Notifies and rebuilds the query text only when the value really changes.
        /// </summary>
        public bool IncludePrecedingLoad
        {
            get { return includePrecedingLoad; }
            set
            {
                if (includePrecedingLoad != value)
                {
                    includePrecedingLoad = value;
                    OnPropertyChanged("IncludePrecedingLoad");
                    UpdateQueryText();
                }
            }
        }

        public bool IsPrecedingLoadVisible
        {
            get { return isPrecedingLoadVisible; }
            set
            {
                isPrecedingLoadVisible = value;
                OnPropertyChanged("IsPrecedingLoadVisible");
            }
        }

        public string QueryText
        {
            get { return _queryText; }
        }

        /// <summary>
        /// Built fresh on each read from the first root table through BuildForPreview. It is an
        /// empty string when no tables are loaded, which CanDoPreview treats as blank.
        /// </summary>
        public string RawQueryText
        {
            get
            {
                if (_datasourceObjects == null || _datasourceObjects.Count == 0)
                {
                    return "";
                }

                var rootTable = _datasourceObjects[0];
                var selectedFieldsInfo = ConvertTableVmToTableInfo(rootTable);

                return queryBuilderService.BuildForPreview(sourceInfoMetadata, rootTable.Metadata, selectedFieldsInfo, null, -1);
            }
        }

        public List<PropertyModel> RequiredSelectProperties { get; private set; }

        public SelectPrerequisiteType SelectPrerequisiteType { get; private set; }

        /// <summary>
        /// False both for a null list and for an empty one.
        /// </summary>
        public bool HasRequiredSelectProperties
        {
            get
            {
                return RequiredSelectProperties != null && RequiredSelectProperties.Count > 0;
            }
        }

        public PreviewDataViewModel PreviewViewModel { get; private set; }

        /// <summary>
        /// The setter notifies and rebuilds the query text. Assigning null, as
        /// PropertyModelPropertyChanged does, makes CreateQueryText return its no-data text.
        /// </summary>
        public IList<HierarchicalTableVm> HTables { get { return _datasourceObjects; } set
            {
                _datasourceObjects = value;
                OnPropertyChanged("HTables");
                UpdateQueryText();
            } }

        #endregion Properties

        #region ISelectDialogViewModel Implementation

        /// <summary>
        /// The order of steps matters. The overrider edits the required properties before they are
        /// wrapped. The models are subscribed before any values are loaded. Objects load only if
        /// every required property already has a value. Finally, the properties at the first
        /// dependency level get their options.
        /// </summary>
        public void Initialize(IConnectionProperties connectionPropertiesInstance, SelectDialogOptions dialogOptions, Action<bool?> acceptDelegate)
        {
            connectionProperties = connectionPropertiesInstance;
            _acceptDelegate = acceptDelegate;

            IsPrecedingLoadVisible = queryBuilderService.ShowIncludeLoadStatement(connectionProperties);

            // Get Source Info
            sourceInfoMetadata = sourceMetadataService.GetSourceInfoMetadata(connectionProperties);

            // Initialize UI from Connector Info
            SelectPrerequisiteType selectPrerequisiteType;
            // Also returns the prerequisite type through an out parameter, which is stored below.
            var requiredProperties = connectorMetadataService.GetRequiredSelectProperties(connectionProperties.SetKey, out selectPrerequisiteType);


            // Check if in connectorConfig any override for RequiredSelectProperties was specified
            _selectPropertiesOverrider.Override(requiredProperties, connectionProperties);

            // Select is lazy; InitializeViewModel runs once per property only when the List below
            // enumerates it.
            var requiredPropertyModels = requiredProperties.Select(InitializeViewModel);
            SelectPrerequisiteType = selectPrerequisiteType;
            RequiredSelectProperties = new List<PropertyModel>(requiredPropertyModels);
            // The dialog binds these before Initialize runs.
            OnPropertyChanged(nameof(RequiredSelectProperties));

            // Set up subscription for all models
            RequiredSelectProperties.ForEach(pm => pm.RegisterPropertyChange(PropertyModelPropertyChanged));

            // The editor controller receives the same model list that the dialog binds to.
            editorController.UpdatePropertyModels(RequiredSelectProperties);

            // Get Initial values for any dependencies
            bool allPropertiesSelected;
            var paramDictionary = GetSelectValues(out allPropertiesSelected);
            if (allPropertiesSelected)
            {
                LoadObjects(paramDictionary);
            }

            // Load from any EXE property values
            var startingDependencyIndex = RequiredSelectProperties.Any() ? RequiredSelectProperties.First().DependencyIndex : 0;

            // Only properties sharing the first model's dependency index load here. Deeper levels
            // are reloaded by PropertyModelPropertyChanged as values change.
            RequiredSelectProperties
                .Where(pm => pm.DependencyIndex == startingDependencyIndex)
                .ToList()
                .ForEach(LoadItems);
        }

        #endregion ISelectDialogViewModel Implementation

        #region Private Methods

        /// <summary>
        /// Reacts only to Value changes. It reloads the options of every property with a higher
        /// DependencyIndex; for example, a change at index 1 reloads the properties at 2 and 3. It
        /// then loads objects if all required values are set, and clears HTables otherwise. Errors
        /// are logged and shown rather than thrown.
        /// </summary>
        private void PropertyModelPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            try
            {
                if (propertyChangedEventArgs.PropertyName != "Value") { return; }

                var changedProperty = sender as PropertyModel;
                if (changedProperty != null)
                {
                    RequiredSelectProperties.Where(pm => pm.DependencyIndex > changedProperty.DependencyIndex).ToList().ForEach(LoadItems);
                }

                bool loadObjects;
                var paramDictionary = GetSelectValues(out loadObjects);
                if (loadObjects)
                {
                    LoadObjects(paramDictionary);
                }
                else
                {
                    HTables = null;
                }
            }
            catch (Exception ex)
            {
                LoggingService.GetLog().Error("Error loading objects in PropertyModelPropertyChanged.",
                    ex.GetBaseException());
                MessageBox.Show(
                    string.Format("Error loading objects. {0}{0}{1}", Environment.NewLine,
                        ex.GetBaseException().Message), "Error");
            }
        }

        private void InitializeCommands()
        {
            Accept = new DynamicCommand(x => DoAccept(), x => true);
            ShowHelp = new DynamicCommand(x => _helpService.ShowHelp(null), x => true);
            Preview = new DynamicCommand(x => DoPreview(), x => CanDoPreview());
        }

        /// <summary>
        /// For non-static select models, fetches options by property name using the values
        /// collected so far; the validity flag is not checked, so partial values can be sent. It
        /// then reselects the value stored in the connection properties.
        /// </summary>
        private void LoadItems(PropertyModel pm)
        {
            if (pm is SelectPropertyModel selectViewModel)
            {
                if (!selectViewModel.IsStaticCollection)
                {
                    bool loadObjects;
                    var paramDictionary = GetSelectValues(out loadObjects);

                    var items = sourceMetadataService.GetItemsByProperty(connectionProperties, paramDictionary, selectViewModel.Name);
                    if (items != null)
                    {
                        // Item1 of each option holds the item Value, which the stored-value lookup
                        // below compares against.
                        selectViewModel.SetOptions(items.Select(x => new Tuple<string, string>(x.Value, x.Name)));
                    }
                }

                var property = connectionProperties.PropertiesList.FirstOrDefault(p => p.Name == selectViewModel.Name && p.Value != null);
                if (property != null)
                {
                    // If no option's Item1 matches the stored value, SelectedValue becomes null.
                    selectViewModel.SelectedValue = selectViewModel.Options.FirstOrDefault(tuple => tuple.Item1 == property.Value);
                }
            }
        }

        /// <summary>
        /// Wraps the parameters with GetTableMetadataParameters.Create and asks the source metadata
        /// service for the table hierarchy.
        /// </summary>
        private void LoadObjects(Dictionary<string, object> parameters)
        {
            // Get list of objects and their nested objects
            bool allMetadataReturned;
            var objects = sourceMetadataService.GetTableHierarchy(connectionProperties, GetTableMetadataParameters.Create(parameters), out allMetadataReturned);

            // A null hierarchy leaves an empty list. Both paths go through the HTables setter, which
            // tells the view and recomputes the query text.
            if (objects == null)
            {
                HTables = new List<HierarchicalTableVm>();
                return;
            }

            // Lazy as well; the List constructor runs BuildTableVm once per root table.
            var tablesVms = objects.Select(ti => BuildTableVm(ti));

            HTables = new List<HierarchicalTableVm>(tablesVms);
        }

        /// <summary>
        /// Builds the nested table models first, recursively, then points each child's Parent at
        /// this table. Fields are built only when HasFieldsPopulated is set. Otherwise Fields stays
        /// null, which the SelectedDataSourceObject setter treats as fields still to load.
        /// </summary>
        private HierarchicalTableVm BuildTableVm(HierarchicalTableInfo tableInfo)
        {
            var tableVm = new HierarchicalTableVm
            {
                Name = tableInfo.TableName,
                Metadata = tableInfo,
                NestedTables = new System.Collections.ObjectModel.ObservableCollection<HierarchicalTableVm>(tableInfo.NestedTables.Select(BuildTableVm))
            };

            tableVm.NestedTables.ForEach(t => t.Parent = tableVm);

            if (tableInfo.HasFieldsPopulated)
            {
                tableVm.Fields = new System.Collections.ObjectModel.ObservableCollection<HierarchicalTableFieldVm>(tableInfo.Fields.Select(f => BuildFieldVm(tableVm, f)));

                // The primary and foreign key names become extra disabled fields marked IsFk. They
                // are appended after the ordinary fields, and their FieldInfo uses the table's
                // Key.
                if (!string.IsNullOrEmpty(tableInfo.PkFieldName))
                {
                    tableVm.PkFieldVm = new HierarchicalTableFieldVm() { Name = tableInfo.PkFieldName, IsEnabled = false, IsFk = true };
                    tableVm.PkFieldVm.FieldMetadata = new FieldInfo(tableInfo.PkFieldName, tableInfo.Key, null, tableInfo.PkFieldName);
                    tableVm.Fields.Add(tableVm.PkFieldVm);
                }

                if (!string.IsNullOrEmpty(tableInfo.FkFieldName))
                {
                    tableVm.FkFieldVm = new HierarchicalTableFieldVm() { Name = tableInfo.FkFieldName, IsEnabled = false, IsFk = true };
                    tableVm.FkFieldVm.FieldMetadata = new FieldInfo(tableInfo.FkFieldName, tableInfo.Key, null, tableInfo.FkFieldName);
                    tableVm.Fields.Add(tableVm.FkFieldVm);
                }
            }

            // A Changed event from any table in the tree rebuilds the query text.
            tableVm.Changed += (sender, args) => UpdateQueryText();

            return tableVm;
        }

        private static HierarchicalTableFieldVm BuildFieldVm(HierarchicalTableVm tableVm, FieldInfo fieldInfo)
        {
            return new HierarchicalTableFieldVm()
            {
                Name = fieldInfo.Name,
                FieldMetadata = fieldInfo,
                Parent = tableVm
            };
        }

        private void LoadFields(HierarchicalTableVm tableVm)
        {
            throw new NotSupportedException("GetFields should have pk/fk keys");
        }

        /// <summary>
        /// The text is stored before the notifications, so bindings read the new value. The Preview
        /// command is refreshed because CanDoPreview depends on RawQueryText.
        /// </summary>
        private void UpdateQueryText()
        {
            _queryText = CreateQueryText();
            OnPropertyChanged("RawQueryText");
            OnPropertyChanged("QueryText");
            (Preview as DynamicCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Uses only the first root table; nested tables reach the query through
        /// ConvertTableVmToTableInfo.
        /// </summary>
        private string CreateQueryText()
        {
            if (_datasourceObjects == null || _datasourceObjects.Count == 0) { return "-- No data --"; }

            var rootTable = _datasourceObjects[0];
            var selectedFields = ConvertTableVmToTableInfo(rootTable);

            return queryBuilderService.Build(sourceInfoMetadata, rootTable.Metadata, selectedFields, null, false, true);
        }

        /// <summary>
        /// Walks the required properties in order and stops at the first one without a value,
        /// setting isValid to false. Values gathered before that point stay in the dictionary. Each
        /// property's sub-properties are added right after it. With no required properties, the
        /// result is empty and valid.
        /// </summary>
        private CustomParametersDictionary GetSelectValues(out bool isValid)
        {
            var selectValues = new CustomParametersDictionary();

            isValid = true;
            foreach (var propertyModel in RequiredSelectProperties)
            {
                if (propertyModel.Value == null)
                {
                    isValid = false;
                    break;
                }

                selectValues.Add(propertyModel.Name, propertyModel.GetValueAsObject());

                propertyModel.SubPropertyModelList?.ForEach(subProp => selectValues.Add(subProp.Name, subProp.GetValueAsObject()));
            }
            return selectValues;
        }

        private void DoAccept()
        {
            if (_acceptDelegate != null)
            {
                _acceptDelegate(true);
            }
        }

        /// <summary>
        /// Builds a preview query for the first root table and hands it to PreviewViewModel. Any
        /// exception, including one from an empty table list, is logged with the query text built
        /// so far and shown with a localized message.
        /// </summary>
        private void DoPreview()
        {
            var query = string.Empty;
            try
            {
                var rootTable = _datasourceObjects[0];
                var selectedFieldsInfo = ConvertTableVmToTableInfo(rootTable);

                // Walks the converted tree through NestedTables. The clear action comes with a
                // test that compares each table's TableKey with the selected table's key.
                selectedFieldsInfo
                    .TreeForeach(t => t.NestedTables, t => t.SelectedFieldFullNames.Clear(),
                        t => t.TableKey != SelectedDataSourceObject.Metadata.Key);

                query = queryBuilderService.BuildForPreview(sourceInfoMetadata, rootTable.Metadata, selectedFieldsInfo, null, -1);
                PreviewViewModel.Preview(connectionProperties, query);
            }
            catch (Exception ex)
            {
                LoggingService.GetLog().Error(string.Format("An error occurred previewing the data: {0})", query), ex.GetBaseException());
                MessageBox.Show(LocalizableResourcesUI.PreviewErrorMessage, LocalizableResourcesUI.PreviewErrorTitle);
            }
        }

        /// <summary>
        /// Gets the editing model from the adapter and routes the model's commands to
        /// DoExecuteCommand.
        /// </summary>
        private PropertyModel InitializeViewModel(Property property)
        {
            var viewModel = propertiesEditingAdapter.GetEditingModel(property, false);
            viewModel.ExecuteCommandHandlerDelegate = DoExecuteCommand;
            return viewModel;
        }

        /// <summary>
        /// Runs the command through the editor controller, passing the connection and the current
        /// RawQueryText. It then applies the returned property updates and shows any notification.
        /// Errors are shown first and then logged.
        /// </summary>
        private void DoExecuteCommand(PropertyModel propertyModel, CommandViewModel commandViewModel)
        {
            try
            {
                var parameters = new SelectDialogCommandParameters(connectionProperties, RawQueryText);

                IUserNotificationInfo notificationInfo;
                var propertyUpdates = editorController.ExecuteCommand(commandViewModel.Id, parameters,
                    out notificationInfo);

                editorController.ApplyPropertyUpdates(propertyUpdates);

                if (notificationInfo != null)
                {
                    MessageBox.Show(notificationInfo.Description, notificationInfo.Title);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.GetBaseException().Message, "Error");
                LoggingService.GetLog().Error(string.Format("An error occurred executing command {0}", commandViewModel.Id), ex.GetBaseException());
            }
        }

        /// <summary>
        /// Mirrors the table tree into SelectedFieldsInfo nodes. Each node gets the table key and
        /// the full names of its checked fields that are not keys, and the converted children
        /// become its NestedTables list.
        /// </summary>
        private static SelectedFieldsInfo ConvertTableVmToTableInfo(HierarchicalTableVm hTableVm)
        {
            return hTableVm.DeepConvert(t => t.NestedTables, t => new SelectedFieldsInfo(t.Metadata.Key, t.Fields.Where(f => f.IsChecked && !f.IsKey).Select(f => new SelectedFieldInfo(f.FieldMetadata.FullName, null)), null),
                (info, infos) => info.NestedTables = infos.ToList());
        }

        private bool CanDoPreview()
        {
            // Preview needs a selected table, whose data it shows. It is then allowed whenever the
            // root tree yields any query text, even if nothing is ticked in the selected table;
            // only when that text is blank does it fall back to checking the table's own fields.
            if (SelectedDataSourceObject != null && !string.IsNullOrWhiteSpace(RawQueryText)) { return true; }
            if (SelectedDataSourceObject != null)
            {
                // Reached only when RawQueryText is blank, so the selected table's own checked,
                // non-key fields decide.
                return SelectedDataSourceObject.Fields.Any(f => f.IsChecked && !f.IsKey);
            }
            return false;
        }

        #endregion Private Methods
    }
}
