/*
 * Declares a designer-style component container field that InitializeComponent fills with a new,
 * empty Container.
 */
using System.Windows.Forms;
using System.ComponentModel;

namespace torralia.TrayClient

{
	class Form1 
	{		
	    /// <summary>
        /// Required designer variable.
        /// </summary>
		private System.ComponentModel.IContainer components;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }    
	}
}
