namespace Folder_eco
{
    public partial class InputDialog
    {
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // InputDialog
            // 
            this.ClientSize = new System.Drawing.Size(317, 344);
            this.Name = "InputDialog";
            this.ResumeLayout(false);
        }
    }
}
