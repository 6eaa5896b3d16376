namespace CslaDBA.CustomWizardPages
{
    partial class CSLAConfigurationWizard
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CSLAConfigurationWizard));
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this._tableTreeView = new CslaDBA.CustomWizardPages.TableTreeView();
            this.imageList2 = new System.Windows.Forms.ImageList(this.components);
            this._richTextBox = new System.Windows.Forms.RichTextBox();
            this._propertyGrid = new System.Windows.Forms.PropertyGrid();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this._sqlCommandView = new CslaDBA.CustomWizardPages.SQLCommandView();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            this.SuspendLayout();
            // 
            // infoPanel
            // 
            this.infoPanel.Location = new System.Drawing.Point(0, 305);
            this.infoPanel.Size = new System.Drawing.Size(1106, 319);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this._tableTreeView);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this._sqlCommandView);
            this.splitContainer1.Panel2.Controls.Add(this._richTextBox);
            this.splitContainer1.Panel2.Controls.Add(this._propertyGrid);
            this.splitContainer1.Size = new System.Drawing.Size(1106, 624);
            this.splitContainer1.SplitterDistance = 368;
            this.splitContainer1.TabIndex = 3;
            // 
            // _tableTreeView
            // 
            this._tableTreeView.DBDescriptor = null;
            this._tableTreeView.Dock = System.Windows.Forms.DockStyle.Fill;
            this._tableTreeView.ImageIndex = 0;
            this._tableTreeView.ImageList = this.imageList2;
            this._tableTreeView.Location = new System.Drawing.Point(0, 0);
            this._tableTreeView.Name = "_tableTreeView";
            this._tableTreeView.SelectedImageIndex = 0;
            this._tableTreeView.Size = new System.Drawing.Size(368, 624);
            this._tableTreeView.TabIndex = 0;
            // 
            // imageList2
            // 
            this.imageList2.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList2.ImageStream")));
            this.imageList2.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList2.Images.SetKeyName(0, "Database.ico");
            this.imageList2.Images.SetKeyName(1, "Tables.ico");
            this.imageList2.Images.SetKeyName(2, "Table.ico");
            this.imageList2.Images.SetKeyName(3, "Views.ico");
            this.imageList2.Images.SetKeyName(4, "view.ico");
            this.imageList2.Images.SetKeyName(5, "Columns.ico");
            this.imageList2.Images.SetKeyName(6, "Column.ico");
            this.imageList2.Images.SetKeyName(7, "PrimaryKey.ico");
            this.imageList2.Images.SetKeyName(8, "ForeignKey.ico");
            this.imageList2.Images.SetKeyName(9, "StoredProcedures.ico");
            this.imageList2.Images.SetKeyName(10, "StoredProcedure.ico");
            this.imageList2.Images.SetKeyName(11, "SqlCommands.ico");
            this.imageList2.Images.SetKeyName(12, "Sql.ico");
            this.imageList2.Images.SetKeyName(13, "CodeFolder.ico");
            this.imageList2.Images.SetKeyName(14, "CSharpCode.ico");
            this.imageList2.Images.SetKeyName(15, "Folder.ico");
            this.imageList2.Images.SetKeyName(16, "Input.ico");
            this.imageList2.Images.SetKeyName(17, "Output.ico");
            // 
            // _richTextBox
            // 
            this._richTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this._richTextBox.Font = new System.Drawing.Font("Lucida Console", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._richTextBox.ForeColor = System.Drawing.SystemColors.ActiveCaption;
            this._richTextBox.Location = new System.Drawing.Point(0, 0);
            this._richTextBox.Name = "_richTextBox";
            this._richTextBox.ReadOnly = true;
            this._richTextBox.Size = new System.Drawing.Size(734, 624);
            this._richTextBox.TabIndex = 1;
            this._richTextBox.Text = "";
            this._richTextBox.Visible = false;
            this._richTextBox.WordWrap = false;
            // 
            // _propertyGrid
            // 
            this._propertyGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            this._propertyGrid.Location = new System.Drawing.Point(0, 0);
            this._propertyGrid.Name = "_propertyGrid";
            this._propertyGrid.Size = new System.Drawing.Size(734, 624);
            this._propertyGrid.TabIndex = 0;
            this._propertyGrid.Visible = false;
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "data_ok.ico");
            this.imageList1.Images.SetKeyName(1, "table_sql.ico");
            this.imageList1.Images.SetKeyName(2, "branch.ico");
            this.imageList1.Images.SetKeyName(3, "document.ico");
            this.imageList1.Images.SetKeyName(4, "document_add.ico");
            this.imageList1.Images.SetKeyName(5, "text_code_csharp.ico");
            this.imageList1.Images.SetKeyName(6, "document_out.ico");
            this.imageList1.Images.SetKeyName(7, "funnel_preferences.ico");
            this.imageList1.Images.SetKeyName(8, "folder_window.ico");
            this.imageList1.Images.SetKeyName(9, "folder_cubes.ico");
            // 
            // _sqlCommandView
            // 
            this._sqlCommandView.DBDescriptor = null;
            this._sqlCommandView.Dock = System.Windows.Forms.DockStyle.Fill;
            this._sqlCommandView.Location = new System.Drawing.Point(0, 0);
            this._sqlCommandView.Name = "_sqlCommandView";
            this._sqlCommandView.Size = new System.Drawing.Size(734, 624);
            this._sqlCommandView.TabIndex = 2;
            this._sqlCommandView.Visible = false;
            // 
            // CSLAConfigurationWizard
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer1);
            this.Name = "CSLAConfigurationWizard";
            this.Size = new System.Drawing.Size(1106, 624);
            this.Load += new System.EventHandler(this.CSLAConfigurationWizard_Load);
            this.Controls.SetChildIndex(this.splitContainer1, 0);
            this.Controls.SetChildIndex(this.infoPanel, 0);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.PropertyGrid _propertyGrid;
        private TableTreeView _tableTreeView;
        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.RichTextBox _richTextBox;
        private System.Windows.Forms.ImageList imageList2;
        private SQLCommandView _sqlCommandView;

    }
}
