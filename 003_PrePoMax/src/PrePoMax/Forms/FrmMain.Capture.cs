/*
 * The capture dialog is created on the first ShowCaptureViewport and reused after that. It reads
 * its starting values through a delegate that always returns the same _captureViewportProperties
 * instance. Its capture callback, CaptureViewport, checks the choices and renders the viewport to
 * a PNG with SaveAutomationScreenshot. That PNG is then copied to the clipboard, reported in the
 * output, or both. A capture for the clipboard only goes through a temporary file, which is
 * deleted once the image is on the clipboard.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using PrePoMax.Forms;

namespace PrePoMax
{
    // The capture viewport dialog: the picture of the viewport goes to a .png file and/or the clipboard
    public partial class FrmMain
    {
        // Variables                                                                                                                
        private CaptureViewportProperties _captureViewportProperties = new CaptureViewportProperties();


        #region Capture viewport  ##################################################################################################

        private void ShowCaptureViewport()
        {
            // The dialog is built and wired only once; later calls only place it and show it
            // again, so its settings stay between captures.
            if (_frmCaptureViewport == null)
            {
                _frmCaptureViewport = new FrmCaptureViewport();
                _frmCaptureViewport.Form_GetDefaultProperties = () => _captureViewportProperties;
                _frmCaptureViewport.Form_Capture = CaptureViewport;
                _frmCaptureViewport.Owner = this;
                // When the dialog hides, the main window's focused control gets the keyboard back.
                _frmCaptureViewport.VisibleChanged += (sender, e) => { if (!_frmCaptureViewport.Visible) GiveKeyboardBack(); };
            }
            // The dialog is placed relative to the main window each time it is shown, not where it
            // was last left.
            _frmCaptureViewport.Location = new Point(Left + 50, Top + 100);
            // The dialog is shown only when PrepareForm returns true.
            if (_frmCaptureViewport.PrepareForm(null, null)) _frmCaptureViewport.Show();
        }
        // Returns false to keep the dialog open
        private bool CaptureViewport(CaptureViewportProperties properties)
        {
            // With neither target chosen nothing is drawn, and returning false keeps the dialog
            // open so the user can pick one.
            if (!properties.SaveToFile && !properties.CopyToClipboard)
            {
                CaeGlobals.MessageBoxes.ShowWarning("Select to save the picture to a file or to copy it to the clipboard.");
                return false;
            }
            // Without a file target the picture is written to PrePoMaxCapture.png in the temp
            // folder, overwriting the previous one.
            string fileName = properties.SaveToFile ? properties.GetFullFileName()
                                                    : Path.Combine(Path.GetTempPath(), "PrePoMaxCapture.png");
            // The folder is checked only when saving, and before anything is written, so a missing
            // folder leaves no file and keeps the dialog open.
            if (properties.SaveToFile && !Directory.Exists(properties.Folder))
            {
                CaeGlobals.MessageBoxes.ShowWarning("The folder " + properties.Folder + " does not exist.");
                return false;
            }
            SaveAutomationScreenshot(fileName, properties.TransparentBackground, properties.Magnification);
            if (properties.CopyToClipboard)
            {
                // The image is disposed before File.Delete, because Image.FromFile keeps its file
                // open until then.
                using (Image image = Image.FromFile(fileName)) Clipboard.SetImage(image);
                if (!properties.SaveToFile) File.Delete(fileName);
            }
            // Only a saved file is reported, since a clipboard-only capture leaves no file.
            if (properties.SaveToFile) WriteDataToOutput("The viewport was captured to " + fileName + ".");
            return true;
        }

        #endregion  ################################################################################################################
    }
}
