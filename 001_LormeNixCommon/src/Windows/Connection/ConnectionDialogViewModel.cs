/*
 * Backs a connection dialog. Initialize turns three lists of Property data into editable
 * PropertyModel collections, groups the connection properties for display, fills the dynamic
 * option lists of the source-configuration selectors and lets the editor controller evaluate every
 * model once. Changing a selector fires model_PropertyChanged, which rebuilds the connection
 * properties from the current values and regroups them. Test and Accept both flatten the models
 * into a string map through GetProperties, and the connection factory turns that map into
 * connection properties for the test service. Accept calls the accept delegate only after a
 * successful test, and Initialize must run before any command or GetProperties call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Factories;
using LormeNix.Common.Services;

using LormeNix.Common.Utilities;
using LormeNix.Common.Windows.Models;


using LormeNix.Common.Metadata;
using LormeNix.Common.Properties;
using Unity;

namespace LormeNix.Common.Windows.Connection
{
    public class ConnectionDialogViewModel : ViewModelBase, IConnectionDialogViewModel
    {
        /// <summary>
        /// This option value means "nothing chosen yet": selectors start on it, and while any
        /// selector still holds it Accept and TestConnection are disabled.
        /// </summary>
        private const string defaultSelectSourceConfiguration = "default";
        private readonly ITestConnectionService _testConnectionService;
        private readonly IPropertiesEditingAdapter _propertiesEditingAdapter;
        private readonly IConnectionPropertiesFactory _connectionPropertiesFactory;
        private readonly IConnectorMetadataService _connectorMetadataService;
        /// <summary>
        /// Set by Initialize; within this class it is only ever called with true, after a
        /// successful test in DoAccept.
        /// </summary>
        private Action<bool?> _acceptDelegate;
        private string _title;
        private IEditorController _editorController;

        /// <summary>
        /// Built here from the metadata service rather than injected; only the ShowHelp command
        /// uses it.
        /// </summary>
        private HelpService _helpService;

        public ConnectionDialogViewModel(ITestConnectionService testConnectionService,
                                         IPropertiesEditingAdapter propertiesEditingAdapter,
                                         IConnectionPropertiesFactory connectionPropertiesFactory,
                                         IConnectorMetadataService connectorMetadataService,
                                         [Dependency(RegisteredTypeNames.ConnectionEditorController)]IEditorController editorController)
        {
            _testConnectionService = testConnectionService;
            _propertiesEditingAdapter = propertiesEditingAdapter;
            _connectionPropertiesFactory = connectionPropertiesFactory;
            _connectorMetadataService = connectorMetadataService;
            _editorController = editorController;
            _helpService = new HelpService(connectorMetadataService);
            InitializeCommands();
            // Set once here from the localized template and the connector's title fragment; the
            // private setter raises PropertyChanged.
            this.Title = String.Format(LocalizableResourcesUI.ConnectionDialogTitle, _connectorMetadataService.TitleFragment);
        }

        public String Title
        {
            get { return _title; }
            private set
            {
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public void Initialize(IEnumerable<Property> properties, 
                               IEnumerable<Property> executionOptionsProperties,
                               IEnumerable<Property> sourceConfigurationSelectionProperties,
                               ConnectDialogOptions dialogOptions,
                               Action<bool?> acceptDelegate)
        {
            _acceptDelegate = acceptDelegate;

            // Each Property goes through InitializeViewModel, so every model gets DoExecuteCommand
            // as its command handler. ObservableCollection is required because
            // model_PropertyChanged later casts ConnectionProperties back to that type and refills
            // it in place.
            ConnectionProperties = new System.Collections.ObjectModel.ObservableCollection<PropertyModel>(properties.Select(InitializeViewModel));
            ExecutionOptionsProperties = new System.Collections.ObjectModel.ObservableCollection<PropertyModel>(executionOptionsProperties.Select(InitializeViewModel));
            CreatePropertyGroups(ConnectionProperties);
            // The selection list is materialised once so that both following calls read the same
            // items.
            IList<Property> selectProperties = sourceConfigurationSelectionProperties as IList<Property> ?? sourceConfigurationSelectionProperties.ToList();
            // This must run before the selector models are built so they copy the resolved option
            // lists. On the first call SourceConfigurationSelectionProperties is still null, so
            // GetProperties skips the selector overrides and the lists come from connection values
            // alone.
            ResolveDynamicPropertyLists(properties, selectProperties);
            InitSourceConfigurationSelectionProperties(selectProperties);

            // Hooked only after InitSourceConfigurationSelectionProperties has assigned the
            // default selections, so setting those defaults does not trigger a rebuild.
            RegisterSelectPropertyChanges();
            _editorController.UpdatePropertyModels(GetPropertyModels());
            List<PropertyUpdateInfo> propertyUpdateInfoList = new List<PropertyUpdateInfo>();
            // Every model is evaluated against the full set. The resulting updates are collected
            // and applied together only after the last evaluation.
            GetPropertyModels().ToList().ForEach(pm => propertyUpdateInfoList.AddRange(_editorController.EvaluatePropertyChange(GetPropertyModels(), pm)));
            _editorController.ApplyPropertyUpdates(propertyUpdateInfoList);
            SupportsLicensing = dialogOptions.SupportsLicensing;
        }

        private void InitSourceConfigurationSelectionProperties(IEnumerable<Property> sourceConfigurationSelectionProperties)
        {
            SourceConfigurationSelectionProperties = new System.Collections.ObjectModel.ObservableCollection<PropertyModel>(sourceConfigurationSelectionProperties.Select(InitializeViewModel));
            foreach (var property in SourceConfigurationSelectionProperties)
            {
                var selectProperty = property as SelectPropertyModel;
                if (selectProperty != null)
                {
                    // This picks the option whose Item2 equals the default value. If no option
                    // matches, null is assigned, which clears any earlier selection.
                    selectProperty.SelectedValue = selectProperty.Options.FirstOrDefault(option => option.Item2 == defaultSelectSourceConfiguration);
                }
            }
        }

        private void CreatePropertyGroups(IEnumerable<PropertyModel> connectionProperties)
        {
            List<PropertyGroupViewModel> groups = new List<PropertyGroupViewModel>();
            var nonGroup = new NonPropertyGroupModel();
            connectionProperties.ToList().ForEach(connectionProperty =>                                                  
            {
                if (String.IsNullOrWhiteSpace(connectionProperty.GroupName))
                {                    
                    nonGroup.AddProperty(connectionProperty);
                    return;
                }
                // Groups keep the order in which their names first appear, and a run of ungrouped
                // properties is flushed as its own group when a new named group starts. Example:
                // A(none), B(G1), C(none), D(G1), E(G2) yields non{A}, G1{B,D}, non{C}, G2{E}; D
                // joins the existing G1 without flushing C.
                var group = groups.FirstOrDefault(pg => pg.GroupName == connectionProperty.GroupName);
                if (group == null)
                {
                    if (nonGroup.Properties.Any())
                    {
                        groups.Add(nonGroup);
                        nonGroup = new NonPropertyGroupModel();
                    }

                    group = new PropertyGroupViewModel(connectionProperty.GroupName);
                    groups.Add(group);
                }

                group.AddProperty(connectionProperty);
            });
            if (nonGroup.Properties.Any())
            {
                groups.Add(nonGroup);
            }

            PropertyGroups = groups;
            // PropertyGroups has a plain private setter, so the change notification is raised
            // explicitly here.
            OnPropertyChanged(nameof(PropertyGroups));
        }

        private void ResolveDynamicPropertyLists(IEnumerable<Property> properties, IEnumerable<Property> sourceConfigurationSelectionProperties)
        {
            var connectionProperties = this.GetDataConnectionProperties();

            foreach (var property in sourceConfigurationSelectionProperties)
            {
                // Only selectors with non-static input options are touched. Each one's items are
                // replaced by the list that the current connection properties return for the named
                // collection property.
                if (property.InputOptions != null && !property.InputOptions.IsStaticCollection)
                {
                    var dynamicCollectionPropertyListName = property.InputOptions.CollectionProperty;                  
                    // Clearing first means an empty resolved list leaves the selector with no
                    // options rather than with stale ones.
                    property.InputOptions.Items.Clear();
                    connectionProperties.GetDynamicItemList(dynamicCollectionPropertyListName).ToList().ForEach(nvp =>
                    {
                        property.InputOptions.Items.Add(nvp);
                    });
                }
            }
        }

        private void model_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Handlers on the selectors are detached during the rebuild and attached again
            // afterwards; the matching Register/Unregister events fire for each selector each
            // time.
            this.RegisterSelectPropertyChanges(true);
            // The values are read before the collection is cleared, since
            // GetDataConnectionProperties reads ConnectionProperties.
            var connectionProperties = GetDataConnectionProperties();
            // The cast depends on Initialize having created an ObservableCollection. Refilling it
            // in place keeps the same instance and raises collection-change notifications.
            var propertiesCollection = ConnectionProperties as System.Collections.ObjectModel.ObservableCollection<PropertyModel>;

            propertiesCollection.Clear();
            connectionProperties.PropertiesList.ToList().ForEach(x => propertiesCollection.Add(this.InitializeViewModel(x)));
            RegisterSelectPropertyChanges();
            // Grouping is rebuilt from the new models. Accept and TestConnection are then
            // requeried because their enablement depends on selector values.
            this.CreatePropertyGroups(ConnectionProperties);
            (TestConnection as DynamicCommand).RaiseCanExecuteChanged();
            (Accept as DynamicCommand).RaiseCanExecuteChanged();
            // The controller receives the new model set, but unlike Initialize no evaluation pass
            // follows.
            _editorController.UpdatePropertyModels(GetPropertyModels());
        }

        private void RegisterSelectPropertyChanges(bool unhook = false)
        {
            foreach (var property in this.SourceConfigurationSelectionProperties)
            {
                if (property is SelectPropertyModel && property != null)
                {
                    if (unhook)
                    {
                        property.UnregisterPropertyChange(model_PropertyChanged);
                        // Listeners receive the selector model as sender, once for each hook or
                        // unhook.
                        OnUnregisterSelectPropertiesChange?.Invoke(property, EventArgs.Empty);
                    }
                    else
                    {
                        property.RegisterPropertyChange(model_PropertyChanged);
                        OnRegisterSelectPropertiesChange?.Invoke(property, EventArgs.Empty);
                    }

                }
            }
        }

        private void InitializeCommands()
        {
            // Accept and TestConnection share the same enablement rule; the other three commands
            // are always enabled.
            Accept = new DynamicCommand(x => DoAccept(), x => CanDoAccept());
            ShowUpdateLicense = new DynamicCommand(x => DoShowUpdateLicense(), x => true);
            ShowAbout = new DynamicCommand(x => DoShowAbout(), x => true);
            // The literal is the help topic key handed to HelpService.
            ShowHelp = new DynamicCommand(x => _helpService.ShowHelp("ConnectDialog"), x => true);
            TestConnection = new DynamicCommand(x => DoTestConnection(), x => CanDoTestConnection());
        }

        public ICommand Accept { get; private set; }
        public ICommand ShowUpdateLicense { get; private set; }
        public ICommand ShowAbout { get; private set; }
        public ICommand ShowHelp { get; private set; }
        public ICommand TestConnection { get; private set; }

        private void DoShowUpdateLicense()
        {
        }

        private void DoAccept()
        {
            // The same test runs with showSuccess false. A failure still shows its message box,
            // while a success goes straight to the accept delegate without one.
            var success = this.TestConnectionEx(false);
            if (_acceptDelegate != null && success)
            {
                _acceptDelegate(true);
            }
        }

        private void DoShowAbout()
        {
            // Revision is converted to a string; the other metadata values are passed as they are.
            var about = new AboutDialog(_connectorMetadataService.Title, _connectorMetadataService.Version, _connectorMetadataService.Revision.ToString(), _connectorMetadataService.VersionTag);
            about.SafeShowDialog(this.CurrentWindow);
        }

        private void DoTestConnection()
        {
            this.TestConnectionEx(true);
        }

        private bool CanDoAccept()
        {
            // With no selector collection the command is enabled; otherwise every selector must
            // have moved off the default value.
            return SourceConfigurationSelectionProperties == null || SourceConfigurationSelectionIsSet();
        }

        private bool CanDoTestConnection()
        {
            return SourceConfigurationSelectionProperties == null || SourceConfigurationSelectionIsSet();
        }

        private bool SourceConfigurationSelectionIsSet()
        {
            // This checks Value, not SelectedValue. A selector whose Value is anything else,
            // including empty, counts as set.
            return !SourceConfigurationSelectionProperties.Any(model => model.Value == defaultSelectSourceConfiguration);
        }

        private void DoExecuteCommand(PropertyModel propertyModel, CommandViewModel commandViewModel)
        {
            IUserNotificationInfo notificationInfo;
            // Commands receive the full map, execution options included. Updates are applied
            // before any notification from the controller is shown.
            var propertyUpdateInfo = _editorController.ExecuteCommand(commandViewModel.Id, new ConnectionDialogCommandParameters(GetProperties(false)), out notificationInfo);
            _editorController.ApplyPropertyUpdates(propertyUpdateInfo);
            if (notificationInfo != null)
            {
                System.Windows.MessageBox.Show(notificationInfo.Description, notificationInfo.Title);
            }
        }

        public IEnumerable<PropertyModel> ConnectionProperties { get; private set; }

        public IEnumerable<PropertyModel> ExecutionOptionsProperties { get; private set; }

        public IEnumerable<PropertyModel> SourceConfigurationSelectionProperties { get; private set; }

        public IEnumerable<PropertyGroupViewModel> PropertyGroups { get; private set; }

        public bool HasExecutionOptionsProperties => (this.ExecutionOptionsProperties != null && this.ExecutionOptionsProperties.Any());

        public bool SupportsLicensing { get; set; }

        /// <summary>
        /// The dialog window showing this view model; it sets itself here once loaded.
        /// </summary>
        public Window CurrentWindow { get; set; }

        /// <summary>
        /// Data connection properties leave out execution options; GetGarvovexConnectionProperties
        /// includes them.
        /// </summary>
        public IConnectionProperties GetDataConnectionProperties()
        {
            return this.GetProperties(true);
        }

        public IConnectionProperties GetGarvovexConnectionProperties()
        {
            return this.GetProperties(false);
        }

        public event EventHandler OnRegisterSelectPropertiesChange;

        public event EventHandler OnUnregisterSelectPropertiesChange;

        private IEnumerable<PropertyModel> GetPropertyModels()
        {
            // Union yields a model only once when the equality check finds it in more than one
            // collection.
            return ConnectionProperties.Union(ExecutionOptionsProperties).Union(SourceConfigurationSelectionProperties);
        }

        private IConnectionProperties GetProperties(bool connectionPropertiesOnly)
        {
            // Selectors only overwrite names already present in the connection map, so a selector
            // naming no connection property contributes nothing.
            var dictionary = this.ToDictionary(this.ConnectionProperties);
            var selectionOverridesValue = false;

            if (SourceConfigurationSelectionProperties != null)
            {
                foreach (var property in SourceConfigurationSelectionProperties)
                {
                    if (dictionary.ContainsKey(property.Name))
                    {
                        // The flag is raised when a non-empty connection value differs from the
                        // selector's. Example: connection Server="a" and selector Server="b" set
                        // it, and at the return the whole map is replaced by the selector-only
                        // map, dropping the other connection values and the execution options.
                        if (!(String.IsNullOrEmpty(dictionary[property.Name]) || dictionary[property.Name] == property.Value))
                        {
                            selectionOverridesValue = true;
                        }

                        dictionary[property.Name] = property.Value;
                    }
                }
            }

            if (!connectionPropertiesOnly)
            {
                var executionOptions = this.ToDictionary(this.ExecutionOptionsProperties);
                foreach (var property in ExecutionOptionsProperties)
                {
                    // Execution options only fill names not already taken. A radio model with
                    // nothing selected is absent from executionOptions and so is skipped, and the
                    // model's own Value is copied rather than the composed form that ToDictionary
                    // built.
                    if (!dictionary.ContainsKey(property.Name) && executionOptions.ContainsKey(property.Name))
                    {
                        dictionary[property.Name] = property.Value;
                    }
                }
            }

            // The factory receives nulls for its other two arguments.
            return _connectionPropertiesFactory.CreateFromPropertyMap(selectionOverridesValue ? this.ToDictionary(this.SourceConfigurationSelectionProperties) : dictionary, null, null);
        }

        private Dictionary<String, String> ToDictionary(IEnumerable<PropertyModel> propertyModels)
        {
            var dictionary = new Dictionary<String, String>();

            foreach (var propertyModel in propertyModels)
            {
                if (propertyModel is KeyValuePairPropertyModel)
                {
                    var nameValuePairs = (propertyModel as KeyValuePairPropertyModel).NameValuePairs;
                    // Pairs with a blank name are dropped; of a repeated name the parser keeps the
                    // last value.
                    var value = ConnectionStringParser.Compose(nameValuePairs.Where(p => !string.IsNullOrWhiteSpace(p.Name)).Select(p => new KeyValuePair<string, string>(p.Name, p.Value)));
                    dictionary[propertyModel.Name] = value;
                }
                else if (propertyModel is RadioPropertyModel)
                {
                    // A radio model stores its selected key under its own name, plus each
                    // sub-property of that item under the sub-property's name. A later entry with
                    // the same name overwrites an earlier one, and nothing is added when no item
                    // is selected.
                    var selectedItem = (propertyModel as RadioPropertyModel).SelectedValue;
                    if (selectedItem != null)
                    {
                        dictionary[propertyModel.Name] = selectedItem.Key;
                        foreach (var subProperty in selectedItem.Properties)
                        {
                            dictionary[subProperty.Name] = subProperty.Value;
                        }
                    }
                }
                else
                {
                    dictionary[propertyModel.Name] = propertyModel.Value;
                }
            }

            return dictionary;
        }

        private PropertyModel InitializeViewModel(Property property)
        {
            var result = _propertiesEditingAdapter.GetEditingModel(property);
            // The handler is attached to every model built here, so property commands route back
            // to DoExecuteCommand.
            result.ExecuteCommandHandlerDelegate = this.DoExecuteCommand;
            return result;
        }

        private bool TestConnectionEx(bool showSuccess)
        {
            bool success = false;
            String result;
            String details = null;

            try
            {
                // The wait cursor covers the whole test, and the finally block resets it even when
                // the test throws.
                Mouse.OverrideCursor = Cursors.Wait;
                var connectionProperties = this.GetDataConnectionProperties();
                success = _testConnectionService.Test(connectionProperties, out result, out details);
            }
            catch (Exception exception)
            {
                // An exception counts as a failure, with its message as the result and no details.
                result = exception.Message;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            // Successes are announced only when showSuccess is true; failures are always shown.
            if (showSuccess && success)
            {
                MessageBox.Show(LocalizableResourcesUI.ConnectionTestSuccessMessage, LocalizableResourcesUI.ConnectionTestTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            else if (!success)
            {
                // The template with details is used only when the service returned non-empty
                // details.
                string message = String.IsNullOrEmpty(details)
                    ? String.Format(LocalizableResourcesUI.ConnectionTestFailureMessageTemplate, Environment.NewLine, result)
                    : String.Format(LocalizableResourcesUI.ConnectionTestFailureMessageTemplateWDetalis, Environment.NewLine, result, details);

                MessageBox.Show(message, LocalizableResourcesUI.ConnectionTestTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            return success;
        }
    }
}
