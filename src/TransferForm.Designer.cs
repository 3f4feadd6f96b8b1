using System.Drawing;
using System.Windows.Forms;

namespace Folder_eco
{
    public partial class TransferForm
    {
        #region Код, автоматически созданный конструктором форм Windows

        /// <summary> 
        /// Требуемый метод для поддержки конструктора — не изменяйте 
        /// содержимое этого метода с помощью редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // TransferForm
            // 
            this.ClientSize = new System.Drawing.Size(284, 265);
            this.Name = "TransferForm";
            this.ResumeLayout(false);

        }

        #endregion
    }
}
