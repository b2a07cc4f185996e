namespace VisionlineImportPlugin.PluginDescription
{
    using System.Windows.Forms;

    using IR.Integriti.Integration.Interface;

    /// <summary>
    /// The command editor: a property grid over the command data.
    /// </summary>
    public class ctlEditCommand : UserControl, ICommandEditor
    {
        private readonly PropertyGrid propertyGrid = new PropertyGrid { Dock = DockStyle.Fill, ToolbarVisible = false };

        public ctlEditCommand()
        {
            Controls.Add(propertyGrid);
        }

        /// <summary>
        /// Gets or sets the command data being edited.
        /// </summary>
        public object CommandData
        {
            get { return propertyGrid.SelectedObject; }
            set { propertyGrid.SelectedObject = value; }
        }
    }
}
