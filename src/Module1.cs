/*
 * Drives a removable-drive imaging tool: Main runs Form1, whose handlers call these static
 * helpers. Init lays out the window, lists the removable drives and resets the shared handles, and
 * the XML helpers fill the article-number and image-version lists from the configuration file.
 * startJob reads the form's choices and runs copyJob on a background thread. copyJob opens, locks
 * and dismounts the volume, opens its physical drive, then streams 1 MiB chunks between the drive
 * and the image file, optionally through zlib's gzip format. The volatile status field links the
 * window and the worker: bCancel and Close change it, and the copy loops stop once it no longer
 * equals their job, after which cleanupWrite runs on the UI thread to release everything and
 * re-enable the controls.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using ImageCopy;

internal partial class Module1
{
    /// <summary>
    /// Values of status: 0 is idle, 1 and 2 mark a read or a write in progress, and 3 is set during
    /// shutdown. Each copy loop compares status with its own job, so any other value ends it.
    /// </summary>
    private const int SETTINGTHENUMBER = 0;
    internal const int WRITETOIMAGE = 1;
    internal const int WRITINGTODISK = 2;
    private const int CLEANINGUP = 3;

    /// <summary>
    /// Win32 sentinel for a failed CreateFile. Every handle field holds it while no handle is open,
    /// and the close paths test for it before calling CloseHandle.
    /// </summary>
    private static unsafe readonly void* INVALID_HANDLE_VALUE = (void*)-1;

    [STAThread]
    internal static int Main(string[] args)
    {
        // Any exception that escapes the message loop is shown in a box. Main returns 0 either
        // way.
        try
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            System.Windows.Forms.Application.Run(new Form1());
        }
        catch (Exception e)
        {
            System.Windows.Forms.MessageBox.Show(e.ToString(), "Error");
    
        }

		return 0;
    }

    /// <summary>
    /// Thin wrapper over the ANSI FormatMessageA import. windowsError uses it to turn an error code
    /// into text.
    /// </summary>
    internal static unsafe uint FormatMessage(uint dwFlags, void *lpSource, uint dwMessageId, uint dwLanguageId, sbyte *lpBuffer, uint nSize, sbyte **Arguments)
    {
        return FormatMessageA(dwFlags, lpSource, dwMessageId, dwLanguageId, lpBuffer, nSize, Arguments);
    }
    /// <summary>
    /// Must run before any job. It resets the handle fields to the sentinel and the pointer fields
    /// to null, so Cleanup and cleanupWrite only close or free what a job set later. bRefresh has
    /// already filled the drive list by then.
    /// </summary>
    internal unsafe static void Init(System.Windows.Forms.Form obj)
    {
    	Form1 form1 = (Form1)obj;
        defaultLocationSettings(form1);
     	form1.comboBoxArtNo.Enabled = true;
        bRefresh(obj);      
        
        status = SETTINGTHENUMBER;
        hFile = INVALID_HANDLE_VALUE;
        hRawDisk = INVALID_HANDLE_VALUE;
        filelocation = null;
        sectorData = null;
        sectorsize = 0;
    }
    internal unsafe static void Cleanup()
    {
        // cleaning up functions
        status = CLEANINGUP;
        // Gives a worker a moment to see CLEANINGUP and leave its loop. If a drive search is
        // running, the method then polls bSearchingDrives every 30 ms, at most 100 times (about 3
        // seconds), and goes on regardless.
        System.Threading.Thread.Sleep(20);
        int count = 0; // makeshift timeout
        if (bSearchingDrives == true)
        {
            while (count < 100)
            {
                System.Threading.Thread.Sleep(30);
                count++;
                if (bSearchingDrives == false)
                    break;
            }
        }

        //unsafe statements. Dirty

        try
        {
            if (volumeFileName != null && volumeFileName[0] == '\\') // if we're dealing with a volume, remove it's volume GUID
            {
                Module1.deleteArray(volumeFileName);
                volumeFileName = null;
            }

            // Each release resets its field, so a later call to Cleanup or cleanupWrite skips
            // anything already closed or freed.
            if (!(hRawDisk == INVALID_HANDLE_VALUE))
            {
                CloseHandle(hRawDisk);
                hRawDisk = INVALID_HANDLE_VALUE;
            }
            if (!(hFile == INVALID_HANDLE_VALUE))
            {
                CloseHandle(hFile);
                hFile = INVALID_HANDLE_VALUE;
            }
            if (sectorData != null)
            {
                Module1.deleteArray(sectorData);
                sectorData = null;
            }
            // filen is the image file created by readDrive. Its field initializer sets the
            // sentinel, since Init does not reset it.
            if (!(filen == INVALID_HANDLE_VALUE))
            {
                CloseHandle(filen);
                filen = INVALID_HANDLE_VALUE;
            }
        }
        catch (Exception e)
        {
        }
    }
    /// <summary>
    /// Prompts only while a job runs. Confirming sets CLEANINGUP, which ends the worker's loop;
    /// declining, or calling with no job running, leaves status unchanged.
    /// </summary>
    internal static void Close()
    {
        // Unrestorable Check, if the user clicks X while writing to a file to restore, or write from a partial image file
        if (status == WRITETOIMAGE)
        {
            if (System.Windows.Forms.MessageBox.Show("Exiting now will result in a corrupt image file.\nAre you sure you want to exit?", "Exit?",
                System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation) == System.Windows.Forms.DialogResult.Yes)
                status = CLEANINGUP;
        }
        else if (status == WRITINGTODISK)
        {
            if (System.Windows.Forms.MessageBox.Show("Exiting now will result in a corrupt disk.\nAre you sure you want to exit?", "Exit?",
                System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation) == System.Windows.Forms.DialogResult.Yes)
                status = CLEANINGUP;
        }
        
    }

    /// <summary>
    /// Returns true only when a job runs and the user confirms. Resetting status to idle makes the
    /// copy loop exit after its current chunk, and copyJob then reports a cancellation. With no job
    /// running it returns false without a prompt.
    /// </summary>
    internal static bool bCancel()
    {
	    if (status == WRITETOIMAGE)
	    {
	        if (System.Windows.Forms.MessageBox.Show("Canceling now will result in a corrupt image file.\nAre you sure you want to cancel?", "Cancel?",
	            System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation) == System.Windows.Forms.DialogResult.Yes)
	        {
	        	status = SETTINGTHENUMBER;
	            return true;
	        }
	    }
	    else if (status == WRITINGTODISK)
	    {
	        if (System.Windows.Forms.MessageBox.Show("Canceling now will result in a corrupt disk.\nAre you sure you want to cancel?", "Cancel?",
	            System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation) == System.Windows.Forms.DialogResult.Yes)
	        {
	        	status = SETTINGTHENUMBER;
	            return true;
	        }
	            
	    }
	        return false;
    }
    
    internal static void startTime()
    {
    	// Stores the tick count in startTime_, which calculateElapsedTime measures from.
    	startTime_ = GetTickCount();
    }
    
    internal static uint calculateElapsedTime()
    {
    	// Unsigned subtraction stays correct across the counter's wrap: a start of 4294967000 and
    	// a current value of 704 give 1000 ms. This holds for jobs shorter than about 49.7 days.
    	return GetTickCount() - startTime_;
    }
    
    /// <summary>
    /// Runs on the UI thread through copyJob's Invoke, because it touches controls. The two names
    /// arrive as parameters and are freed here, but only the parameters are nulled, so copyJob
    /// clears the fields afterwards. Volume handles are unlocked and then closed; a volume that
    /// failed to open holds the sentinel and is skipped.
    /// </summary>
    internal unsafe static void cleanupWrite(sbyte *volumeFileName, sbyte *filelocation, System.Collections.ArrayList volumes, Form1 form1)
    {
    	try
        {
            // re-lock the cleaned up volumes, and close the handles to them

            foreach (IntPtr volume in volumes)
            {
                if ((void *)volume != INVALID_HANDLE_VALUE)
                {
                    removeLockOnVolume((void *)volume);
                    CloseHandle((void *)volume);
                }
            }

            // free up the unmanaged memory areas

            if (volumes != null)
                volumes = null;
                
            if (volumeFileName != null && volumeFileName[0] == '\\') // if we're dealing with a volume, remove it's volume GUID
            {
                Module1.deleteArray(volumeFileName);
                volumeFileName = null;
            }
            
            // The image path is always freed. The volume name is freed only when it starts with a
            // backslash, as every name built by openDrive does.
            if (filelocation != null)
            {
                Module1.deleteArray(filelocation);
                filelocation = null;
            }
            
            // close the file & raw disk handles, if it has a handle obtained (not -1)
            if (!(hFile == INVALID_HANDLE_VALUE))
            {
                CloseHandle(hFile);
                hFile = INVALID_HANDLE_VALUE;
            }
            if (!(hRawDisk == INVALID_HANDLE_VALUE))
            {
                CloseHandle(hRawDisk);
                hRawDisk = INVALID_HANDLE_VALUE;
            }
            if (!(filen == INVALID_HANDLE_VALUE))
            {
                CloseHandle(filen);
                filen = INVALID_HANDLE_VALUE;
            }
            if (sectorData != null)
            {
                Module1.deleteArray(sectorData);
                sectorData = null;
            }
        }
        catch (Exception e)
        {
        }

        // Status returns to idle before the controls come back, so Close and bCancel see no job
        // running.
        status = SETTINGTHENUMBER;
        
        // re-enable the window's controls
        form1.button8.Enabled = true;
        // Reverses startJob's changes: button5, which was usable during the job, is disabled
        // again, and the rest are re-enabled.
        form1.button5.Enabled = false;
        form1.comboBox1.Enabled = true;
        form1.groupBox2.Enabled = true;
        form1.button6.Enabled = true;
        form1.button7.Enabled = true;
        form1.groupBox1.Enabled = true;
        form1.groupBox3.Enabled = true;
        // Restores button1's background image from the form's designer resources.
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
        form1.button1.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("button1.BackgroundImage")));
        form1.button1.Refresh();
    }

    /// <summary>
    /// Looks up the article number shown in comboBoxArtNo. For each ImageMapping whose
    /// articlenumber child matches, every Image child adds its ImageVersion text to comboBox2 and
    /// its Path text to alImagePaths at the same index, so a version's index gives its path. A
    /// missing or unparsable file, or no match, empties these fields.
    /// </summary>
    internal static void FindImageInXml(System.Windows.Forms.Form obj)
    {
        Form1 form1 = (Form1)obj;
        System.Xml.XmlDocument Doc = new System.Xml.XmlDocument();
        // A null resolver stops Load from fetching external DTDs or entities that the file refers
        // to.
        Doc.XmlResolver = null;
        bool matchingArtNum = false;

        if (System.IO.File.Exists(form1.mySettings.ConfigurationFilePath))
        {
            try
            {
                Doc.Load(form1.mySettings.ConfigurationFilePath);
            }

            catch (System.Exception exc)
            {
                System.Windows.Forms.MessageBox.Show("Error parsing XML configuration file:\r\n" + exc.Message);

                form1.comboBox2.Items.Clear();
                form1.alImagePaths.Clear();
                form1.comboBox2.Text = "";
                form1.textBox4.Text = "";
                form1.textBox1.Text = "";

                return;
            }

            System.Xml.XmlNodeList imgMaps = Doc.GetElementsByTagName("ImageMapping");
            int iNumImageMaps = imgMaps.Count;

            form1.comboBox2.Items.Clear();
            form1.alImagePaths.Clear();

            for (int i = 0; i < iNumImageMaps; i++)
            {
                System.Xml.XmlNodeList ndlist = imgMaps.Item(i).ChildNodes;
                int iNumConfigNodes = ndlist.Count;

                for (int j = 0; j < iNumConfigNodes; j++)
                {
                    // The text must equal the combo box text exactly: the comparison is
                    // case-sensitive and nothing is trimmed.
                    if ((ndlist.Item(j).LocalName == "articlenumber") && (form1.comboBoxArtNo.Text == ndlist.Item(j).InnerText))
                    {
                        for (int k = 0; k < iNumConfigNodes; k++)
                        {
                            if (ndlist.Item(k).LocalName == "Image") 
                            {
                                System.Xml.XmlDocument MyDocInner = new System.Xml.XmlDocument();
                                // Parsing the Image element as its own document limits
                                // GetElementsByTagName to that element. Item(0) then takes its
                                // first ImageVersion and its first Path.
                                MyDocInner.LoadXml(ndlist.Item(k).OuterXml);

                                System.Xml.XmlNodeList myIDlist = MyDocInner.GetElementsByTagName("ImageVersion"); //collects the child nodelist of the image
                                System.Xml.XmlNodeList filepath = MyDocInner.GetElementsByTagName("Path");         //collects the child nodelist of the image

                                form1.comboBox2.Items.Add(myIDlist.Item(0).InnerText);              // Adds the image version from the image node
                                form1.alImagePaths.Add(filepath.Item(0).InnerText);                 // Adds the image path from the image node
                            }
                        }

                        // A mapping without Image children is no match.
                        if (form1.alImagePaths.Count == 0)
                            break;
                        // Preselects the first version and shows its file name in textBox4 and its
                        // full path in textBox1, both taken from alImagePaths[0].
                        form1.comboBox2.SelectedIndex = 0;
                        System.String endpath;
                        endpath = System.IO.Path.GetFileName((string) form1.alImagePaths[0]);
                        
                        form1.textBox4.Text = endpath;
                        form1.textBox1.Text = (string) form1.alImagePaths[0];
                        matchingArtNum = true;
                        break;
                    }   
                }                             
            }

            // Clearing when nothing matched keeps versions left over from a previous article
            // number off the form.
            if (matchingArtNum == false)
            {
                form1.comboBox2.Items.Clear();
                form1.alImagePaths.Clear();
                form1.comboBox2.Text = "";
                form1.textBox4.Text = "";
                form1.textBox1.Text = "";
            }  
        }
        
        else //if no config file is found
        {

            form1.comboBox2.Items.Clear();
            form1.alImagePaths.Clear();
            form1.comboBox2.Text = "";
            form1.textBox4.Text = "";
            form1.textBox1.Text = "";
        }

    }
    
    /// <summary>
    /// Adds each distinct articlenumber text from all ImageMapping elements to comboBoxArtNo.
    /// Existing items stay and Items.Contains skips duplicates, so repeated calls add no copies. A
    /// missing file clears the version fields instead, and a parse error also shows a message.
    /// </summary>
    internal static void PopulateArtNumbersFromXml(System.Windows.Forms.Form obj)
    {
        Form1 form1 = (Form1)obj;
        System.Xml.XmlDocument Doc = new System.Xml.XmlDocument();
        Doc.XmlResolver = null;
       
        if (System.IO.File.Exists(form1.mySettings.ConfigurationFilePath))
        {
            try
            {
                Doc.Load(form1.mySettings.ConfigurationFilePath);
            }

            catch (System.Exception exc)
            {
                System.Windows.Forms.MessageBox.Show("Error parsing XML configuration file:\r\n" + exc.Message);

                form1.comboBox2.Items.Clear();
                form1.alImagePaths.Clear();
                form1.comboBox2.Text = "";
                form1.textBox4.Text = "";
                form1.textBox1.Text = "";
                return;
                
            }
            System.Xml.XmlNodeList imgMaps = Doc.GetElementsByTagName("ImageMapping");
            int iNumImageMaps = imgMaps.Count;

            for (int i = 0; i < iNumImageMaps; i++)
            {
                System.Xml.XmlNodeList ndlist = imgMaps.Item(i).ChildNodes;
                int iNumConfigNodes = ndlist.Count;

                for (int j = 0; j < iNumConfigNodes; j++)
                {
                    if ((ndlist.Item(j).LocalName == "articlenumber") && (!(form1.comboBoxArtNo.Items.Contains(ndlist.Item(j).InnerText))))
                    {
                    	form1.comboBoxArtNo.Items.Add(ndlist.Item(j).InnerText);
                    }   
                }                             
            }
        }
        
        else //if the xml config file is not there
        {
            form1.comboBox2.Items.Clear();
            form1.alImagePaths.Clear();
            form1.comboBox2.Text = "";
            form1.textBox4.Text = "";
            form1.textBox1.Text = "";
        }
    }

    //location settings
    internal static void defaultLocationSettings(System.Windows.Forms.Form obj)
    {
    	// Fixed pixel layout for the basic view: three 394x47 group boxes at y 24, 72 and 122,
    	// buttons 5 and 8 at y 176, and a 424x284 window. Setting the minimum and maximum sizes
    	// equal prevents resizing.
    	Form1 form1 = (Form1)obj;
    	System.Drawing.Point loc;
    	
    		loc = new System.Drawing.Point(10, 24);
        	form1.groupBox2.Location = loc;
        	
        	System.Drawing.Size size;
        	
        	size = new System.Drawing.Size(394,47);
        	form1.groupBox2.Size = size;
        	
        	
        	loc = new System.Drawing.Point(10, 72);
        	form1.groupBox1.Location = loc;
        	
        	size = new System.Drawing.Size(394,47);
        	form1.groupBox1.Size = size;
        	
        	loc = new System.Drawing.Point(10, 122);
        	form1.groupBox3.Location = loc;
        	
        	size = new System.Drawing.Size(394,47);
        	form1.groupBox3.Size = size;
        	
        	loc = new System.Drawing.Point(10, 15);
        	form1.button6.Location = loc;
        	
        	loc = new System.Drawing.Point(90, 15);
        	form1.button7.Location = loc;
        	
        	loc = new System.Drawing.Point(245, 176);
        	form1.button5.Location = loc;
        	
        	loc = new System.Drawing.Point(325, 176);
        	form1.button8.Location = loc;
        	
        	size = new System.Drawing.Size(330,16);
        	form1.textBox1.Size = size;
        	
        	form1.Height = 284;
        	form1.Width = 424;
        	
        	size = new System.Drawing.Size(424,284);
        	form1.MaximumSize = size;
        	
        	size = new System.Drawing.Size(424,284);
        	form1.MinimumSize = size;
        	
        	loc = new System.Drawing.Point(340, 20);
        	form1.button1.Location = loc;
        	
        	size = new System.Drawing.Size(45,22);
        	form1.button1.Size = size;

        	loc = new System.Drawing.Point(10, 177);
        	form1.pictureBox1.Location = loc;
    }
    
    internal static void productionLocationSettings(System.Windows.Forms.Form obj)
    {
    	// The basic layout moved down 50 px so that groupBox4, 5 and 6 fit in a row at y 24. For
    	// example, groupBox2 moves from y 24 to 74 and button5 from 176 to 226, the window grows
    	// from 284 to 334 px high, and textBox1 widens from 330 to 380.
    	Form1 form1 = (Form1)obj;
    	
    	System.Drawing.Point loc;
    	
    		loc = new System.Drawing.Point(10, 24);
        	form1.groupBox4.Location = loc;
        	
        	loc = new System.Drawing.Point(174, 24);
        	form1.groupBox5.Location = loc;
        	
        	loc = new System.Drawing.Point(278, 24);
        	form1.groupBox6.Location = loc;
        	
        	loc = new System.Drawing.Point(10, 74);
        	form1.groupBox2.Location = loc;
        	
        	System.Drawing.Size size;
        	
        	size = new System.Drawing.Size(394,47);
        	form1.groupBox2.Size = size;
        	
        	
        	loc = new System.Drawing.Point(10, 122);
        	form1.groupBox1.Location = loc;
        	
        	size = new System.Drawing.Size(394,47);
        	form1.groupBox1.Size = size;
        	
        	loc = new System.Drawing.Point(10, 172);
        	form1.groupBox3.Location = loc;
        	
        	size = new System.Drawing.Size(394,47);
        	form1.groupBox3.Size = size;
        	
        	loc = new System.Drawing.Point(10, 15);
        	form1.button6.Location = loc;
        	
        	loc = new System.Drawing.Point(90, 15);
        	form1.button7.Location = loc;
        	
        	loc = new System.Drawing.Point(245, 226);
        	form1.button5.Location = loc;
        	
        	loc = new System.Drawing.Point(325, 226);
        	form1.button8.Location = loc;
        	
        	size = new System.Drawing.Size(380,16);
        	form1.textBox1.Size = size;
        	
        	form1.Height = 334;
        	form1.Width = 424;
        	
        	loc = new System.Drawing.Point(340, 70);
        	form1.button1.Location = loc;
        	
        	loc = new System.Drawing.Point(10,227);
        	form1.pictureBox1.Location = loc;
        	
        	size = new System.Drawing.Size(424,334);
        	form1.MaximumSize = size;
        	
        	size = new System.Drawing.Size(424,334);
        	form1.MinimumSize = size;
 

    }
	internal static void advancedLocationSettings(System.Windows.Forms.Form obj)
	{
		// Starts from the basic layout and adds groupBox7 at the right of the top row. startJob
		// treats checkBox1 as set only while groupBox7 is visible.
		Form1 form1 = (Form1)obj;
		defaultLocationSettings(obj);
		System.Drawing.Point loc;
		
		loc = new System.Drawing.Point(260,24);
		form1.groupBox7.Location = loc;
		
		System.Drawing.Size size;
		
		size = new System.Drawing.Size(144,47);
		form1.groupBox7.Size = size;
	}


    // state shared by the window, the drive search and the write/read worker
    internal static volatile int status;
    /// <summary>
    /// Image file that writeImage opens for reading.
    /// </summary>
    private static unsafe void* hFile;
    /// <summary>
    /// Physical drive opened by openDrive; both copy loops read or write through it.
    /// </summary>
    private static unsafe void* hRawDisk;
    private static unsafe void* filen = INVALID_HANDLE_VALUE;
    /// <summary>
    /// Unmanaged C strings from newString holding the volume path and the image path; they are
    /// freed with deleteArray.
    /// </summary>
    private static unsafe sbyte* volumeFileName;
    private static unsafe sbyte* filelocation;
    /// <summary>
    /// 1 MiB transfer buffer used by both copy loops and freed in cleanup, not by the loops
    /// themselves.
    /// </summary>
    private static unsafe sbyte* sectorData;
    /// <summary>
    /// Bytes per sector from the drive geometry; writeImage pads its last write to a multiple of
    /// this.
    /// </summary>
    private static uint sectorsize;
    /// <summary>
    /// True while bRefresh fills the drive list; Cleanup waits on it.
    /// </summary>
    private static volatile bool bSearchingDrives;
    private static uint startTime_;

    /// <summary>
    /// Flag and code values passed to CreateFileA, GetDriveTypeA, FormatMessageA, DeviceIoControl
    /// and deflate.
    /// </summary>
    private const uint GENERIC_READ = 0x80000000;
    private const uint GENERIC_WRITE = 0x40000000;
    private const uint FILE_SHARE_READ = 1;
    private const uint FILE_SHARE_WRITE = 2;
    private const uint CREATE_ALWAYS = 2;
    private const uint OPEN_EXISTING = 3;
    private const uint DRIVE_REMOVABLE = 2;
    private const uint FORMAT_MESSAGE_IGNORE_INSERTS = 0x200;
    private const uint FORMAT_MESSAGE_FROM_SYSTEM = 0x1000;
    private const uint FSCTL_LOCK_VOLUME = 0x90018;
    private const uint FSCTL_UNLOCK_VOLUME = 0x9001C;
    private const uint FSCTL_DISMOUNT_VOLUME = 0x90020;
    private const uint IOCTL_STORAGE_GET_DEVICE_NUMBER = 0x2D1080;
    private const uint IOCTL_DISK_GET_DRIVE_GEOMETRY = 0x70000;
    private const int Z_FINISH = 4;
    private const int Z_STREAM_END = 1;
    /// <summary>
    /// 1048576 bytes is 2048 sectors of 512 bytes or 256 sectors of 4096 bytes, so only a short
    /// final chunk ever needs padding.
    /// </summary>
    private const uint CHUNKSIZE = 1048576; // a whole number of sectors

    /// <summary>
    /// GetLogicalDrives returns a bitmask with bit 0 for A. For each set bit, the root path is
    /// built (bit 4 gives E:\), and only removable drives are listed, as E:. The first entry is
    /// selected when any exist, so an empty list leaves nothing selected.
    /// </summary>
    internal unsafe static void bRefresh(System.Windows.Forms.Form obj)
    {
        Form1 form1 = (Form1)obj;
        bSearchingDrives = true;
        form1.comboBox1.Items.Clear();
        uint drives = GetLogicalDrives();
        sbyte* root = stackalloc sbyte[4];
        root[1] = (sbyte)':';
        root[2] = (sbyte)'\\';
        root[3] = 0;
        for (int i = 0; i < 26; i++)
        {
            root[0] = (sbyte)('A' + i);
            if ((drives & (1u << i)) != 0 && GetDriveTypeA(root) == DRIVE_REMOVABLE)
                form1.comboBox1.Items.Add((char)('A' + i) + ":");
        }
        if (form1.comboBox1.Items.Count > 0)
            form1.comboBox1.SelectedIndex = 0;
        bSearchingDrives = false;
    }

    internal unsafe static bool removeLockOnVolume(void* handle)
    {
        uint bytes;
        // Undoes the FSCTL_LOCK_VOLUME from openDrive; returns true when DeviceIoControl succeeds.
        return DeviceIoControl(handle, FSCTL_UNLOCK_VOLUME, null, 0, null, 0, &bytes, null) != 0;
    }

    // a string as a C string on the unmanaged heap; freed with deleteArray
    private unsafe static sbyte* newString(string s)
    {
        byte[] bytes = System.Text.Encoding.Default.GetBytes(s);
        // One extra byte holds the terminating zero, so "E:" takes 3 bytes.
        sbyte* p = (sbyte*)newArray((uint)bytes.Length + 1);
        Marshal.Copy(bytes, 0, (IntPtr)p, bytes.Length);
        p[bytes.Length] = 0;
        return p;
    }

    // the text of the last Windows error, to end a job with
    private unsafe static Exception windowsError()
    {
        // The error code is read first, before any other call can change it. Zeroing text[0] means
        // a failed FormatMessage yields an empty description, such as "Error 5: ".
        uint error = GetLastError();
        sbyte* text = stackalloc sbyte[512];
        text[0] = 0;
        FormatMessage(FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS, null, error, 0, text, 512, null);
        return new Exception("Error " + error + ": " + new string(text).Trim());
    }

    // Runs a write or read on a worker thread, so Cancel and the close box keep working.
    internal static void startJob(Form1 form1, int job)
    {
        // The control values are copied here on the UI thread. The worker reaches the window only
        // through Invoke.
        imageinfo info = new imageinfo();
        info.Articlenumber = form1.comboBoxArtNo.Text;
        info.Revision = form1.comboBox2.Text;
        info.Path = form1.textBox1.Text;
        string drive = form1.comboBox1.Text;
        // Compression applies only while the advanced group box is shown; otherwise a checked box
        // is ignored.
        bool compressed = form1.groupBox7.Visible && form1.checkBox1.Checked;

        // disable what cleanupWrite re-enables
        form1.button8.Enabled = false;
        form1.button5.Enabled = true;
        form1.comboBox1.Enabled = false;
        form1.groupBox2.Enabled = false;
        form1.button6.Enabled = false;
        form1.button7.Enabled = false;
        form1.groupBox1.Enabled = false;
        form1.groupBox3.Enabled = false;

        System.Threading.Thread worker = new System.Threading.Thread(delegate ()
        {
            try
            {
                string message = copyJob(job, info, drive, compressed, form1);
                // Invoke runs the message box, owned by form1, on the UI thread. If the window is
                // already gone, Invoke throws, which the catch below absorbs.
                form1.Invoke((System.Windows.Forms.MethodInvoker)delegate { System.Windows.Forms.MessageBox.Show(form1, message, "ImageCopy"); });
            }
            catch (InvalidOperationException)
            {
                // the window was closed during the job; there is nothing left to report to
            }
        });
        // the window may close while a job runs; the thread must not keep the program alive
        worker.IsBackground = true;
        // As a background thread, the worker cannot keep the process running once the window has
        // closed.
        worker.Start();
    }

    // Writes the image onto the drive (WRITINGTODISK) or reads the drive into the image
    // (WRITETOIMAGE), and returns the message that the job ends with.
    internal unsafe static string copyJob(int job, imageinfo info, string drive, bool compressed, Form1 form1)
    {
        // Collects the volume handles for cleanupWrite to unlock and close, even when openDrive
        // throws after opening one.
        System.Collections.ArrayList volumes = new System.Collections.ArrayList();
        string message;
        // Setting status before the drive opens lets Close and bCancel prompt from this point on.
        // The copy loops run only while status keeps this value.
        status = job;
        startTime();
        try
        {
            long size = openDrive(info.Path, drive, volumes);
            if (job == WRITINGTODISK)
                writeImage(size, compressed);
            else
                readDrive(size, compressed);

            // bCancel resets status to idle and Close sets CLEANINGUP, so either one leaves status
            // different from job.
            if (status != job)
                message = "The job was cancelled.";
            else
            {
                // Milliseconds divided by 1000.0, so 12345 ms reads as 12.345 seconds.
                message = (job == WRITINGTODISK ? "The image was written to " + drive : drive + " was read into the image")
                    + " in " + calculateElapsedTime() / 1000.0 + " seconds.";
                if (!string.IsNullOrEmpty(info.Articlenumber))
                    message += "\nArticle number " + info.Articlenumber + ", revision " + info.Revision;
            }
        }
        catch (Exception e)
        {
            // Errors built by windowsError carry the Windows code and text, which become the
            // message shown to the user.
            message = e.Message;
        }
        // cleanupWrite runs after success, failure or cancellation alike. Invoke waits for it to
        // finish, so the message is returned only after every handle is closed.
        form1.Invoke((System.Windows.Forms.MethodInvoker)delegate { cleanupWrite(volumeFileName, filelocation, volumes, form1); });
        // cleanupWrite freed both names
        volumeFileName = null;
        filelocation = null;
        return message;
    }

    // Opens, locks and dismounts the volume, opens its physical drive and returns the drive's size.
    private unsafe static long openDrive(string path, string drive, System.Collections.ArrayList volumes)
    {
        uint bytes;
        filelocation = newString(path);
        // Prefixing the drive letter with \\.\ opens the volume device itself, not a file on it.
        volumeFileName = newString("\\\\.\\" + drive);
        void* volume = CreateFileA(volumeFileName, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, null, OPEN_EXISTING, 0, null);
        // Added before the validity check so cleanupWrite can see it; an invalid handle is skipped
        // there.
        volumes.Add((IntPtr)volume);
        // STORAGE_DEVICE_NUMBER: device type, device number, partition number
        uint* number = stackalloc uint[3];
        // Short-circuit order matters: the volume is locked, then dismounted, then queried, and
        // each step runs only if the one before succeeded. Locking and dismounting keep the file
        // system off the volume while its raw sectors change. The first failure throws with its
        // Windows error text.
        if (volume == INVALID_HANDLE_VALUE
            || DeviceIoControl(volume, FSCTL_LOCK_VOLUME, null, 0, null, 0, &bytes, null) == 0
            || DeviceIoControl(volume, FSCTL_DISMOUNT_VOLUME, null, 0, null, 0, &bytes, null) == 0
            || DeviceIoControl(volume, IOCTL_STORAGE_GET_DEVICE_NUMBER, null, 0, number, 12, &bytes, null) == 0)
            throw windowsError();

        // number[1] is the device number, so 1 gives PhysicalDrive1, the whole disk that holds the
        // volume.
        sbyte* rawDiskName = newString("\\\\.\\PhysicalDrive" + number[1]);
        hRawDisk = CreateFileA(rawDiskName, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, null, OPEN_EXISTING, 0, null);
        deleteArray(rawDiskName);
        // DISK_GEOMETRY: cylinders (64 bits), media type, tracks per cylinder, sectors per track, bytes per sector
        uint* geometry = stackalloc uint[6];
        if (hRawDisk == INVALID_HANDLE_VALUE
            || DeviceIoControl(hRawDisk, IOCTL_DISK_GET_DRIVE_GEOMETRY, null, 0, geometry, 24, &bytes, null) == 0)
            throw windowsError();
        sectorsize = geometry[5];
        // Size is cylinders × tracks per cylinder × sectors per track × bytes per sector. For
        // example, 100 × 255 × 63 × 512 = 822,528,000 bytes. The first two uints are read together
        // as the 64-bit cylinder count.
        return *(long*)geometry * geometry[3] * geometry[4] * sectorsize;
    }

    // Copies the image in filelocation onto the raw disk, unpacking a gzip image when compressed.
    private unsafe static void writeImage(long size, bool compressed)
    {
        uint read, written;
        _LARGE_INTEGER fileSize;
        z_stream_s strm = new z_stream_s();
        int ret = 0;

        // The handle is kept in the field so cleanupWrite can close it.
        hFile = CreateFileA(filelocation, GENERIC_READ, FILE_SHARE_READ, null, OPEN_EXISTING, 0, null);
        if (hFile == INVALID_HANDLE_VALUE || GetFileSizeEx(hFile, &fileSize) == 0)
            throw windowsError();
        // Only an uncompressed image can be checked up front, because a compressed image's
        // unpacked size is unknown until it is inflated.
        if (!compressed && fileSize.QuadPart > size)
            throw new Exception("The image is larger than the drive.");

        sectorData = (sbyte*)newArray(CHUNKSIZE);
        sbyte* packed = (sbyte*)newArray(CHUNKSIZE);
        sbyte* version = newString("1.2.11");
        if (compressed)
            inflateInit2_(&strm, 31, version, sizeof(z_stream_s));
        deleteArray(version);
        try
        {
            // Stops on cancel, at the end of the gzip stream, or below when an uncompressed read
            // returns 0 bytes at end of file.
            while (status == WRITINGTODISK && ret != Z_STREAM_END)
            {
                if (!compressed)
                {
                    if (ReadFile(hFile, sectorData, CHUNKSIZE, &read, null) == 0)
                        throw windowsError();
                }
                else
                {
                    // fill the whole chunk, so that only the last one is padded
                    strm.next_out = (byte*)sectorData;
                    strm.avail_out = CHUNKSIZE;
                    // inflate may fill a chunk before using all its input, so input is refilled
                    // only when avail_in reaches 0. Leftover input carries over into the next
                    // chunk.
                    while (strm.avail_out != 0 && ret != Z_STREAM_END)
                    {
                        if (strm.avail_in == 0)
                        {
                            if (ReadFile(hFile, packed, CHUNKSIZE, &read, null) == 0)
                                throw windowsError();
                            // Reaching end of file before inflate reports Z_STREAM_END means the
                            // gzip data was cut short.
                            if (read == 0)
                                throw new Exception("The compressed image is incomplete.");
                            strm.next_in = (byte*)packed;
                            strm.avail_in = read;
                        }
                        ret = inflate(&strm, 0);
                        // Negative zlib return codes are errors, and strm.msg holds zlib's text
                        // for them.
                        if (ret < 0)
                            throw new Exception("The compressed image is damaged: " + new string(strm.msg));
                    }
                    // Bytes produced in this chunk: CHUNKSIZE except at the end of the stream.
                    read = CHUNKSIZE - strm.avail_out;
                }
                if (read == 0)
                    break;

                // the last chunk is padded with zeros to whole sectors
                uint padded = (read + sectorsize - 1) / sectorsize * sectorsize;
                // With 1000 bytes read and 512-byte sectors, padded is (1000 + 511) / 512 × 512 =
                // 1024, so bytes 1000 to 1023 are zeroed before the write.
                for (uint i = read; i < padded; i++)
                    sectorData[i] = 0;
                if (WriteFile(hRawDisk, sectorData, padded, &written, null) == 0)
                    throw windowsError();
            }
        }
        finally
        {
            // inflateEnd releases zlib's internal state on every exit, including a cancel or an
            // exception.
            if (compressed)
                inflateEnd(&strm);
            deleteArray(packed);
        }
    }

    // Copies the whole raw disk into a new image file filen, as a gzip image when compressed.
    private unsafe static void readDrive(long size, bool compressed)
    {
        uint read, written;
        z_stream_s strm = new z_stream_s();

        // Share mode 0 keeps other openers out while the image is written, and CREATE_ALWAYS
        // truncates any existing file.
        filen = CreateFileA(filelocation, GENERIC_WRITE, 0, null, CREATE_ALWAYS, 0, null);
        if (filen == INVALID_HANDLE_VALUE)
            throw windowsError();

        sectorData = (sbyte*)newArray(CHUNKSIZE);
        sbyte* packed = (sbyte*)newArray(CHUNKSIZE);
        sbyte* version = newString("1.2.11");
        if (compressed)
            deflateInit2_(&strm, -1, 8, 31, 8, 0, version, sizeof(z_stream_s));
        deleteArray(version);
        try
        {
            // done advances by the bytes actually read, and the last request is cut to what
            // remains. A 2,500,000-byte drive is read as 1,048,576, 1,048,576 and then 402,848
            // bytes.
            for (long done = 0; done < size && status == WRITETOIMAGE; done += read)
            {
                if (ReadFile(hRawDisk, sectorData, (uint)Math.Min(CHUNKSIZE, size - done), &read, null) == 0)
                    throw windowsError();
                if (!compressed)
                {
                    if (WriteFile(filen, sectorData, read, &written, null) == 0)
                        throw windowsError();
                    continue;
                }
                strm.next_in = (byte*)sectorData;
                strm.avail_in = read;
                // A flush value of 0 lets zlib hold back output. Only the Z_FINISH call after the
                // loop forces the rest out and writes the gzip trailer.
                deflateToImage(&strm, 0, packed);
            }
            // This also runs after a cancel, so a cancelled compressed read still ends as a
            // complete gzip stream of the data read so far.
            if (compressed)
                deflateToImage(&strm, Z_FINISH, packed);
        }
        finally
        {
            if (compressed)
                deflateEnd(&strm);
            deleteArray(packed);
        }
    }

    // Deflates what strm holds and writes it to filen, until zlib has nothing more to give.
    private unsafe static void deflateToImage(z_stream_s* strm, int flush, sbyte* packed)
    {
        uint written;
        // A full output buffer (avail_out of 0) means zlib may hold more output, so the loop
        // repeats. A partly filled buffer means this flush is complete. Each pass writes CHUNKSIZE
        // minus avail_out bytes.
        do
        {
            strm->next_out = (byte*)packed;
            strm->avail_out = CHUNKSIZE;
            deflate(strm, flush);
            if (WriteFile(filen, packed, CHUNKSIZE - strm->avail_out, &written, null) == 0)
                throw windowsError();
        } while (strm->avail_out == 0);
    }

    // Reads the version text at URLversion; true when it names a newer version than this program's.
    internal static bool newerVersionAvailable(VerCheckParams param)
    {
        string text = new System.Net.WebClient().DownloadString(param.URLversion);
        return new Version(text.Trim()) > System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
    }

    // The version check's worker: offers URLdownload when a newer version is out.
    internal static void checkForUpdates(object obj)
    {
        // The object parameter is cast back to VerCheckParams; a wrong type throws here, before
        // the try block.
        VerCheckParams param = (VerCheckParams)obj;
        try
        {
            // Three outcomes: up to date; newer and accepted, which opens URLdownload through the
            // shell; or newer and declined, which does nothing.
            if (!newerVersionAvailable(param))
                System.Windows.Forms.MessageBox.Show(param.ProgName + " is up to date.", param.ProgName);
            else if (System.Windows.Forms.MessageBox.Show("A newer version of " + param.ProgName + " is available.\nDo you want to download it now?", param.ProgName,
                System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                System.Diagnostics.Process.Start(param.URLdownload);
        }
        catch (Exception e)
        {
            System.Windows.Forms.MessageBox.Show("The version check failed:\r\n" + e.Message, param.ProgName);
        }
    }

}
