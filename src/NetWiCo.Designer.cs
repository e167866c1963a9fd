using System.ComponentModel;

namespace NetWiCo
{
    /// <summary>
    /// Hlavní třída služby NetWiCo
    /// </summary>
    partial class NetWiCo
    {
        /// <summary>
        /// Nutná proměnná kontejneru komponenty
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Úklid všech používaných zdrojů.
        /// </summary>
        /// <param name="disposing">hodnota true v případě, že by se spravované prostředky měly odstranit. Jinak false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Kód vygenerovaný Návrhářem komponent

        /// <summary>
        /// Metoda vyžadována pro podporu návrháře - neupravovat
        /// obsah této metody v editoru kódu.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = APP_DIR;
        }

        #endregion
    }
}
