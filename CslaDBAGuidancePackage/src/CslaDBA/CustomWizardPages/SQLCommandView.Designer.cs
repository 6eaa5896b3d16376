namespace CslaDBA.CustomWizardPages
{
    partial class SQLCommandView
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
            this._namePanel = new System.Windows.Forms.Panel();
            this._nameTextBox = new System.Windows.Forms.TextBox();
            this._nameLabel = new System.Windows.Forms.Label();
            this._sqlTextBox = new System.Windows.Forms.TextBox();
            this._buttonPanel = new System.Windows.Forms.Panel();
            this._deleteButton = new System.Windows.Forms.Button();
            this._addButton = new System.Windows.Forms.Button();
            this._namePanel.SuspendLayout();
            this._buttonPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // _namePanel
            // 
            this._namePanel.Controls.Add(this._nameTextBox);
            this._namePanel.Controls.Add(this._nameLabel);
            this._namePanel.Dock = System.Windows.Forms.DockStyle.Top;
            this._namePanel.Location = new System.Drawing.Point(0, 0);
            this._namePanel.Name = "_namePanel";
            this._namePanel.Size = new System.Drawing.Size(734, 30);
            this._namePanel.TabIndex = 0;
            // 
            // _nameLabel
            // 
            this._nameLabel.AutoSize = true;
            this._nameLabel.Location = new System.Drawing.Point(3, 8);
            this._nameLabel.Name = "_nameLabel";
            this._nameLabel.Size = new System.Drawing.Size(38, 13);
            this._nameLabel.TabIndex = 0;
            this._nameLabel.Text = "Name:";
            // 
            // _nameTextBox
            // 
            this._nameTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._nameTextBox.Location = new System.Drawing.Point(50, 5);
            this._nameTextBox.Name = "_nameTextBox";
            this._nameTextBox.Size = new System.Drawing.Size(680, 20);
            this._nameTextBox.TabIndex = 1;
            // 
            // _sqlTextBox
            // 
            this._sqlTextBox.AcceptsReturn = true;
            this._sqlTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this._sqlTextBox.Font = new System.Drawing.Font("Lucida Console", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._sqlTextBox.Location = new System.Drawing.Point(0, 30);
            this._sqlTextBox.Multiline = true;
            this._sqlTextBox.Name = "_sqlTextBox";
            this._sqlTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this._sqlTextBox.Size = new System.Drawing.Size(734, 559);
            this._sqlTextBox.TabIndex = 1;
            this._sqlTextBox.WordWrap = false;
            // 
            // _buttonPanel
            // 
            this._buttonPanel.Controls.Add(this._deleteButton);
            this._buttonPanel.Controls.Add(this._addButton);
            this._buttonPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._buttonPanel.Location = new System.Drawing.Point(0, 589);
            this._buttonPanel.Name = "_buttonPanel";
            this._buttonPanel.Size = new System.Drawing.Size(734, 35);
            this._buttonPanel.TabIndex = 2;
            // 
            // _addButton
            // 
            this._addButton.Location = new System.Drawing.Point(3, 6);
            this._addButton.Name = "_addButton";
            this._addButton.Size = new System.Drawing.Size(75, 23);
            this._addButton.TabIndex = 0;
            this._addButton.Text = "Add";
            this._addButton.Click += new System.EventHandler(this._addButton_Click);
            // 
            // _deleteButton
            // 
            this._deleteButton.Enabled = false;
            this._deleteButton.Location = new System.Drawing.Point(84, 6);
            this._deleteButton.Name = "_deleteButton";
            this._deleteButton.Size = new System.Drawing.Size(75, 23);
            this._deleteButton.TabIndex = 1;
            this._deleteButton.Text = "Delete";
            this._deleteButton.Click += new System.EventHandler(this._deleteButton_Click);
            // 
            // SQLCommandView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._sqlTextBox);
            this.Controls.Add(this._buttonPanel);
            this.Controls.Add(this._namePanel);
            this.Name = "SQLCommandView";
            this.Size = new System.Drawing.Size(734, 624);
            this._namePanel.ResumeLayout(false);
            this._namePanel.PerformLayout();
            this._buttonPanel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        private System.Windows.Forms.Panel _namePanel;
        private System.Windows.Forms.Label _nameLabel;
        private System.Windows.Forms.TextBox _nameTextBox;
        private System.Windows.Forms.TextBox _sqlTextBox;
        private System.Windows.Forms.Panel _buttonPanel;
        private System.Windows.Forms.Button _addButton;
        private System.Windows.Forms.Button _deleteButton;
    }
}
