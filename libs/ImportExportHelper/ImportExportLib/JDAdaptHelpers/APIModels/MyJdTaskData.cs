using System.Collections.ObjectModel;
using CommonLib.HelperCode;
using RallaRiaInterface;
using RallaRiaInterface.Jd.JdStructures;

namespace ImportExportLib.JDAdaptHelpers.APIModels
{
    /// <summary>
    /// What the operations-center window shows: the user's organizations, the fields of the chosen
    /// one, and the field operations and layer images of the chosen field.
    /// </summary>
    public class MyJdTaskData : NotifyPropertyChanged
    {
        private User _user;
        private ObservableCollection<JdOrganization> _partnerOrgs;
        private JdOrganization _selectedPartnerOrg;
        private ObservableCollection<MyJdField> _fields;
        private MyJdField _selectedField;
        private ObservableCollection<JdFieldOperation> _fieldOperations;
        private ObservableCollection<LayerImageItem> _layerImageItems;
        private ObservableCollection<JdLink> _overlayImageLinks;
        private bool _showHelp;

        public User User
        {
            get => _user;
            set => setValue(ref _user, value);
        }

        public ObservableCollection<JdOrganization> PartnerOrgs
        {
            get => _partnerOrgs;
            set => setValue(ref _partnerOrgs, value);
        }

        public JdOrganization SelectedPartnerOrg
        {
            get => _selectedPartnerOrg;
            set => setValue(ref _selectedPartnerOrg, value);
        }

        public ObservableCollection<MyJdField> Fields
        {
            get => _fields;
            set => setValue(ref _fields, value);
        }

        public MyJdField SelectedField
        {
            get => _selectedField;
            set => setValue(ref _selectedField, value);
        }

        public ObservableCollection<JdFieldOperation> FieldOperations
        {
            get => _fieldOperations;
            set => setValue(ref _fieldOperations, value);
        }

        /// <summary>
        /// The map layers and field operation maps of the chosen field.
        /// </summary>
        public ObservableCollection<LayerImageItem> LayerImageItems
        {
            get => _layerImageItems;
            set => setValue(ref _layerImageItems, value);
        }

        /// <summary>
        /// The images that can be imported, each as a link named (Rel) after its layer.
        /// </summary>
        public ObservableCollection<JdLink> OverlayImageLinks
        {
            get => _overlayImageLinks;
            set => setValue(ref _overlayImageLinks, value);
        }

        /// <summary>
        /// Set when the user still had to give the program access to an organization.
        /// </summary>
        public bool ShowHelp
        {
            get => _showHelp;
            set => setValue(ref _showHelp, value);
        }
    }
}
