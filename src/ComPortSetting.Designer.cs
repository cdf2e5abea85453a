namespace GarraRex
{
    partial class ComPortSetting
    {
        /// <summary>
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ComPortSetting));
            this.lblCh1 = new System.Windows.Forms.Label();
            this.cboCh1 = new System.Windows.Forms.ComboBox();
            this.cboCh2 = new System.Windows.Forms.ComboBox();
            this.lblCh2 = new System.Windows.Forms.Label();
            this.cboCh3 = new System.Windows.Forms.ComboBox();
            this.lblCh3 = new System.Windows.Forms.Label();
            this.cboCh4 = new System.Windows.Forms.ComboBox();
            this.lblCh4 = new System.Windows.Forms.Label();
            this.cboCh5 = new System.Windows.Forms.ComboBox();
            this.lblCh5 = new System.Windows.Forms.Label();
            this.cboCh6 = new System.Windows.Forms.ComboBox();
            this.lblCh6 = new System.Windows.Forms.Label();
            this.cboCh7 = new System.Windows.Forms.ComboBox();
            this.lblCh7 = new System.Windows.Forms.Label();
            this.cboCh8 = new System.Windows.Forms.ComboBox();
            this.lblCh8 = new System.Windows.Forms.Label();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnBack = new System.Windows.Forms.Button();
            this.btnAscending = new System.Windows.Forms.Button();
            this.btnDesending = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblCh1
            // 
            resources.ApplyResources(this.lblCh1, "lblCh1");
            this.lblCh1.Name = "lblCh1";
            // 
            // cboCh1
            // 
            resources.ApplyResources(this.cboCh1, "cboCh1");
            this.cboCh1.FormattingEnabled = true;
            this.cboCh1.Name = "cboCh1";
            this.cboCh1.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.cboCh_KeyPress);
            // 
            // cboCh2
            // 
            resources.ApplyResources(this.cboCh2, "cboCh2");
            this.cboCh2.FormattingEnabled = true;
            this.cboCh2.Name = "cboCh2";
            this.cboCh2.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.cboCh_KeyPress);
            // 
            // lblCh2
            // 
            resources.ApplyResources(this.lblCh2, "lblCh2");
            this.lblCh2.Name = "lblCh2";
            // 
            // cboCh3
            // 
            resources.ApplyResources(this.cboCh3, "cboCh3");
            this.cboCh3.FormattingEnabled = true;
            this.cboCh3.Name = "cboCh3";
            this.cboCh3.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.cboCh_KeyPress);
            // 
            // lblCh3
            // 
            resources.ApplyResources(this.lblCh3, "lblCh3");
            this.lblCh3.Name = "lblCh3";
            // 
            // cboCh4
            // 
            resources.ApplyResources(this.cboCh4, "cboCh4");
            this.cboCh4.FormattingEnabled = true;
            this.cboCh4.Name = "cboCh4";
            this.cboCh4.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.cboCh_KeyPress);
            // 
            // lblCh4
            // 
            resources.ApplyResources(this.lblCh4, "lblCh4");
            this.lblCh4.Name = "lblCh4";
            // 
            // cboCh5
            // 
            resources.ApplyResources(this.cboCh5, "cboCh5");
            this.cboCh5.FormattingEnabled = true;
            this.cboCh5.Name = "cboCh5";
            this.cboCh5.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.cboCh_KeyPress);
            // 
            // lblCh5
            // 
            resources.ApplyResources(this.lblCh5, "lblCh5");
            this.lblCh5.Name = "lblCh5";
            // 
            // cboCh6
            // 
            resources.ApplyResources(this.cboCh6, "cboCh6");
            this.cboCh6.FormattingEnabled = true;
            this.cboCh6.Name = "cboCh6";
            this.cboCh6.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.cboCh_KeyPress);
            // 
            // lblCh6
            // 
            resources.ApplyResources(this.lblCh6, "lblCh6");
            this.lblCh6.Name = "lblCh6";
            // 
            // cboCh7
            // 
            resources.ApplyResources(this.cboCh7, "cboCh7");
            this.cboCh7.FormattingEnabled = true;
            this.cboCh7.Name = "cboCh7";
            this.cboCh7.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.cboCh_KeyPress);
            // 
            // lblCh7
            // 
            resources.ApplyResources(this.lblCh7, "lblCh7");
            this.lblCh7.Name = "lblCh7";
            // 
            // cboCh8
            // 
            resources.ApplyResources(this.cboCh8, "cboCh8");
            this.cboCh8.FormattingEnabled = true;
            this.cboCh8.Name = "cboCh8";
            this.cboCh8.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.cboCh_KeyPress);
            // 
            // lblCh8
            // 
            resources.ApplyResources(this.lblCh8, "lblCh8");
            this.lblCh8.Name = "lblCh8";
            // 
            // btnOk
            // 
            resources.ApplyResources(this.btnOk, "btnOk");
            this.btnOk.Name = "btnOk";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // btnBack
            // 
            resources.ApplyResources(this.btnBack, "btnBack");
            this.btnBack.Name = "btnBack";
            this.btnBack.UseVisualStyleBackColor = true;
            this.btnBack.Click += new System.EventHandler(this.btnBack_Click);
            // 
            // btnAscending
            // 
            resources.ApplyResources(this.btnAscending, "btnAscending");
            this.btnAscending.Name = "btnAscending";
            this.btnAscending.UseVisualStyleBackColor = true;
            this.btnAscending.Click += new System.EventHandler(this.btnAscending_Click);
            // 
            // btnDesending
            // 
            resources.ApplyResources(this.btnDesending, "btnDesending");
            this.btnDesending.Name = "btnDesending";
            this.btnDesending.UseVisualStyleBackColor = true;
            this.btnDesending.Click += new System.EventHandler(this.btnDescending_Click);
            // 
            // ComPortSetting
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.btnDesending);
            this.Controls.Add(this.btnAscending);
            this.Controls.Add(this.btnBack);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.cboCh8);
            this.Controls.Add(this.lblCh8);
            this.Controls.Add(this.cboCh7);
            this.Controls.Add(this.lblCh7);
            this.Controls.Add(this.cboCh6);
            this.Controls.Add(this.lblCh6);
            this.Controls.Add(this.cboCh5);
            this.Controls.Add(this.lblCh5);
            this.Controls.Add(this.cboCh4);
            this.Controls.Add(this.lblCh4);
            this.Controls.Add(this.cboCh3);
            this.Controls.Add(this.lblCh3);
            this.Controls.Add(this.cboCh2);
            this.Controls.Add(this.lblCh2);
            this.Controls.Add(this.cboCh1);
            this.Controls.Add(this.lblCh1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ComPortSetting";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lblCh1;
        private System.Windows.Forms.ComboBox cboCh1;
        private System.Windows.Forms.ComboBox cboCh2;
        private System.Windows.Forms.Label lblCh2;
        private System.Windows.Forms.ComboBox cboCh3;
        private System.Windows.Forms.Label lblCh3;
        private System.Windows.Forms.ComboBox cboCh4;
        private System.Windows.Forms.Label lblCh4;
        private System.Windows.Forms.ComboBox cboCh5;
        private System.Windows.Forms.Label lblCh5;
        private System.Windows.Forms.ComboBox cboCh6;
        private System.Windows.Forms.Label lblCh6;
        private System.Windows.Forms.ComboBox cboCh7;
        private System.Windows.Forms.Label lblCh7;
        private System.Windows.Forms.ComboBox cboCh8;
        private System.Windows.Forms.Label lblCh8;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Button btnBack;
        private System.Windows.Forms.Button btnAscending;
        private System.Windows.Forms.Button btnDesending;
    }
}
