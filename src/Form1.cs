/*
 * Form1 is a thin window over the static Module1 logic: every handler passes the form itself to a
 * Module1 method, which reads and updates the form's controls. On load, Module1 is initialised and
 * then fills the article-number list from the XML configuration. Choosing an article fills the
 * version list and alImagePaths side by side, and choosing a version copies its path into the
 * image-file box. Write and Read start jobs through Module1.startJob, and Module1.status decides
 * whether the window may close.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace ImageCopy
{
    public partial class Form1 : Form
    {
        // image paths of the versions in comboBox2, index for index
        internal ArrayList alImagePaths = new ArrayList();
        /// <summary>
        /// Source of the configuration-file path and the version-check URLs; a test assigns
        /// ConfigurationFilePath before repopulating the article list.
        /// </summary>
        internal Settings mySettings = new Settings();

        public Form1()
        {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            Module1.Init(this);
            Module1.PopulateArtNumbersFromXml(this);
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            Module1.Close();
            // Module1.Close runs on every close attempt, even one that is then refused; while a
            // read or write job is running the close is cancelled, otherwise Cleanup runs.
            if (Module1.status == Module1.WRITETOIMAGE || Module1.status == Module1.WRITINGTODISK)
                e.Cancel = true;
            else
                Module1.Cleanup();
        }

        private void mode_Click(object sender, EventArgs e)
        {
            if (sender == productionToolStripMenuItem)
                Module1.productionLocationSettings(this);
            else if (sender == advancedToolStripMenuItem)
                Module1.advancedLocationSettings(this);
            else
                Module1.defaultLocationSettings(this);
            // Production shows the article, version and image boxes, Advanced shows only the gzip
            // option, and Default hides all four.
            groupBox4.Visible = groupBox5.Visible = groupBox6.Visible = sender == productionToolStripMenuItem;
            groupBox7.Visible = sender == advancedToolStripMenuItem;
        }

        private void checkForUpdatesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            VerCheckParams param = new VerCheckParams();
            param.ProgName = Application.ProductName;
            param.URLversion = mySettings.URLversion;
            param.URLdownload = mySettings.URLdownload;
            // A background thread keeps the network check off the UI thread and does not keep the
            // process alive at exit; param arrives as the object argument of Start.
            System.Threading.Thread worker = new System.Threading.Thread(Module1.checkForUpdates);
            worker.IsBackground = true;
            worker.Start(param);
        }

        private void comboBoxArtNo_TextChanged(object sender, EventArgs e)
        {
            Module1.FindImageInXml(this);
        }

        private void comboBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedIndex is -1 when the version list is cleared, and indexing alImagePaths with
            // it would throw.
            if (comboBox2.SelectedIndex < 0)
                return;
            // Relies on alImagePaths holding one path per comboBox2 item in the same order.
            textBox1.Text = (string)alImagePaths[comboBox2.SelectedIndex];
            textBox4.Text = System.IO.Path.GetFileName(textBox1.Text);
        }

        private void button1_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            // A file that does not exist yet may be picked, because Read creates the image file at
            // this path.
            dialog.CheckFileExists = false;
            dialog.FileName = textBox1.Text;
            if (dialog.ShowDialog(this) == DialogResult.OK)
                textBox1.Text = dialog.FileName;
        }

        private void button6_Click(object sender, EventArgs e)
        {
            // The Write button uses WRITINGTODISK (image to drive); the Read button below uses
            // WRITETOIMAGE (drive to image).
            Module1.startJob(this, Module1.WRITINGTODISK);
        }

        private void button7_Click(object sender, EventArgs e)
        {
            Module1.startJob(this, Module1.WRITETOIMAGE);
        }

        private void button5_Click(object sender, EventArgs e)
        {
            Module1.bCancel();
        }

        private void button8_Click(object sender, EventArgs e)
        {
            Module1.bRefresh(this);
        }
    }
}
