namespace WindowsFormsApplication1
{
    partial class Login
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.textBoxmb = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.textBoxdata = new System.Windows.Forms.TextBox();
            this.buttonpreview = new System.Windows.Forms.Button();
            this.buttonprint = new System.Windows.Forms.Button();
            this.buttonprinterset = new System.Windows.Forms.Button();
            this.buttonpageset = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.textBoxboxip = new System.Windows.Forms.TextBox();
            this.buttonconnect = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //
            // label1
            //
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 12);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(29, 12);
            this.label1.TabIndex = 0;
            this.label1.Text = "模板";
            //
            // textBoxmb
            //
            this.textBoxmb.Location = new System.Drawing.Point(12, 30);
            this.textBoxmb.Multiline = true;
            this.textBoxmb.Name = "textBoxmb";
            this.textBoxmb.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBoxmb.Size = new System.Drawing.Size(600, 180);
            this.textBoxmb.TabIndex = 1;
            this.textBoxmb.WordWrap = false;
            this.textBoxmb.TextChanged += new System.EventHandler(this.textBoxmbordata_TextChanged);
            //
            // label2
            //
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 220);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(29, 12);
            this.label2.TabIndex = 2;
            this.label2.Text = "数据";
            //
            // textBoxdata
            //
            this.textBoxdata.Location = new System.Drawing.Point(12, 238);
            this.textBoxdata.Multiline = true;
            this.textBoxdata.Name = "textBoxdata";
            this.textBoxdata.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBoxdata.Size = new System.Drawing.Size(600, 120);
            this.textBoxdata.TabIndex = 3;
            this.textBoxdata.TextChanged += new System.EventHandler(this.textBoxmbordata_TextChanged);
            //
            // buttonpreview
            //
            this.buttonpreview.Location = new System.Drawing.Point(12, 370);
            this.buttonpreview.Name = "buttonpreview";
            this.buttonpreview.Size = new System.Drawing.Size(100, 28);
            this.buttonpreview.TabIndex = 4;
            this.buttonpreview.Text = "预览";
            this.buttonpreview.UseVisualStyleBackColor = true;
            this.buttonpreview.Click += new System.EventHandler(this.buttonpreview_Click);
            //
            // buttonprint
            //
            this.buttonprint.Location = new System.Drawing.Point(122, 370);
            this.buttonprint.Name = "buttonprint";
            this.buttonprint.Size = new System.Drawing.Size(100, 28);
            this.buttonprint.TabIndex = 5;
            this.buttonprint.Text = "打印";
            this.buttonprint.UseVisualStyleBackColor = true;
            this.buttonprint.Click += new System.EventHandler(this.buttonprint_Click);
            //
            // buttonprinterset
            //
            this.buttonprinterset.Location = new System.Drawing.Point(232, 370);
            this.buttonprinterset.Name = "buttonprinterset";
            this.buttonprinterset.Size = new System.Drawing.Size(100, 28);
            this.buttonprinterset.TabIndex = 6;
            this.buttonprinterset.Text = "打印机设置";
            this.buttonprinterset.UseVisualStyleBackColor = true;
            this.buttonprinterset.Click += new System.EventHandler(this.buttonprinterset_Click);
            //
            // buttonpageset
            //
            this.buttonpageset.Location = new System.Drawing.Point(342, 370);
            this.buttonpageset.Name = "buttonpageset";
            this.buttonpageset.Size = new System.Drawing.Size(100, 28);
            this.buttonpageset.TabIndex = 7;
            this.buttonpageset.Text = "页面设置";
            this.buttonpageset.UseVisualStyleBackColor = true;
            this.buttonpageset.Click += new System.EventHandler(this.buttonpageset_Click);
            //
            // label3
            //
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 418);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(41, 12);
            this.label3.TabIndex = 8;
            this.label3.Text = "盒子IP";
            //
            // textBoxboxip
            //
            this.textBoxboxip.Location = new System.Drawing.Point(70, 414);
            this.textBoxboxip.Name = "textBoxboxip";
            this.textBoxboxip.Size = new System.Drawing.Size(150, 21);
            this.textBoxboxip.TabIndex = 9;
            //
            // buttonconnect
            //
            this.buttonconnect.Location = new System.Drawing.Point(232, 410);
            this.buttonconnect.Name = "buttonconnect";
            this.buttonconnect.Size = new System.Drawing.Size(100, 28);
            this.buttonconnect.TabIndex = 10;
            this.buttonconnect.Text = "连接";
            this.buttonconnect.UseVisualStyleBackColor = true;
            this.buttonconnect.Click += new System.EventHandler(this.buttonconnect_Click);
            //
            // Login
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(624, 452);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.textBoxmb);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.textBoxdata);
            this.Controls.Add(this.buttonpreview);
            this.Controls.Add(this.buttonprint);
            this.Controls.Add(this.buttonprinterset);
            this.Controls.Add(this.buttonpageset);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.textBoxboxip);
            this.Controls.Add(this.buttonconnect);
            this.Name = "Login";
            this.Text = "运单打印";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Login_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox textBoxmb;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox textBoxdata;
        private System.Windows.Forms.Button buttonpreview;
        private System.Windows.Forms.Button buttonprint;
        private System.Windows.Forms.Button buttonprinterset;
        private System.Windows.Forms.Button buttonpageset;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox textBoxboxip;
        private System.Windows.Forms.Button buttonconnect;
    }
}
