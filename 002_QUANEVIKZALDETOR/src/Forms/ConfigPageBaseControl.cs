/*
 * A base WinForms UserControl for configuration pages. It implements IConfigPageControl with empty
 * virtual LoadVisual and Save for subclasses to override, and owns a designer components container
 * that it disposes along with the control.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR.Forms
{
    public class ConfigPageBaseControl : System.Windows.Forms.UserControl, IConfigPageControl
    {
        private System.ComponentModel.Container components = null;

        public ConfigPageBaseControl()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            // The container is released only on explicit disposal; calls with disposing false skip
            // it and go straight to the base.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region IConfigPageControl Members

        public virtual void LoadVisual()
        {
        }

        public virtual void Save()
        {
        }

        #endregion

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
