/*
 * Provides a tab page whose bottom frame holds a details-view list view. That page hands list
 * population and the list view's window messages to overridable methods. A static theme pushes its
 * background colour and brush into library popup, menu and form defaults. A few command-bar enums
 * and a chevron interface are declared in the System.Windows.Forms namespace.
 */
using System.Collections.Generic;


namespace QUANEVIK.Swapper
{
    public class TabPageListView : TabPage2Frames
    {
        /// <summary>
        /// Helper object for managing the associated listview control.
        /// </summary>
        protected QUANEVIK.ZALDETOR.Forms.ListViewContainer lvc;
        protected QUANEVIK.ZALDETOR.Forms.ListView2 listView;

        public TabPageListView()
        {
            // InitializeComponent must run first because it creates listView, which the next two
            // lines dereference.
            InitializeComponent();
            listView.dOutsourcedWndProc = new QUANEVIK.ZALDETOR.Forms.ListView2.DOutsourcedWndProc(ListViewWndProc);
            // The container calls back into PopulateAProc, so a subclass fills rows by overriding
            // it, and Populate triggers that through the container.
            lvc = new QUANEVIK.ZALDETOR.Forms.ListViewContainer(listView, new QUANEVIK.ZALDETOR.Forms.GUIContainer.PopulateAProc(PopulateAProc), true);
            m = lvc.m;
        }
        public virtual void Populate() { lvc.Populate(); }
        protected virtual void PopulateAProc(QUANEVIK.ZALDETOR.Forms.GUIContainer gc, object UserData)
        {
        }
        protected virtual void ListViewWndProc(QUANEVIK.ZALDETOR.Forms.ListView2 lv, ref System.Windows.Forms.Message m)
        {
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;
        private void InitializeComponent()
        {
            this.listView = new QUANEVIK.ZALDETOR.Forms.ListView2();
            this.SuspendLayout();
            // 
            // listView
            // 
            this.listView.AllowColumnReorder = true;
            this.listView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listView.ForeColor = System.Drawing.SystemColors.WindowText;
            this.listView.FullRowSelect = true;
            this.listView.GridLines = true;
            this.listView.Location = new System.Drawing.Point(0, 70);
            this.listView.Name = "listView";
            this.listView.Size = new System.Drawing.Size(714, 448);
            this.listView.TabIndex = 100;
            this.listView.View = System.Windows.Forms.View.Details;
            // 
            // TabPageListView
            // 
            this.panelBottom.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.listView});
            this.Name = "TabPageListView";
            this.ResumeLayout(false);

        }
    }
    public class Theme
    {
        public static System.Drawing.Color BackColor = System.Drawing.SystemColors.Control;
        public static System.Drawing.Brush BackBrush = System.Drawing.SystemBrushes.Control;

        public static System.Drawing.Color AltColor = System.Drawing.Color.Snow;
        public static System.Drawing.Brush AltBrush = System.Drawing.Brushes.Snow;

        public static void Initialize(System.Windows.Forms.Control c)
        {
            c.BackColor = BackColor;
        }
        /// <summary>
        /// The static constructor runs before the first use of any Theme member, so the library
        /// defaults are set only once Theme itself is touched.
        /// </summary>
        static Theme()
        {
            QUANEVIK.ZALDETOR.Forms.TextPopup.Vs.BackColor = Theme.BackColor;
            QUANEVIK.ZALDETOR.Forms.MenuItem2.Vs.BackBrush = Theme.BackBrush;
            QUANEVIK.ZALDETOR.Forms.FormStuff.Vs.BackColor = Theme.BackColor;
        }
    }
}
namespace System.Windows.Forms
{
    public enum CommandBarItemStyle
    {
        /// <summary>
        /// Numbering starts at 1, so a default-initialized value of 0 matches no named style.
        /// </summary>
        Command = 1,
        Separator = 2,
        DropDown = 3,
    }
    public enum CommandBarStyle
    {
        Menu,
        ToolBar,
    }
    public interface IChevron
    {
        void Show(Control control, System.Drawing.Point point);
    }
}
