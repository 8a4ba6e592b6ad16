using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.Web.Script.Serialization;

namespace PrivoTia
{
    public class UgiTagReadState
    {
        /// <summary>
        /// Built only by UgiTag.Update, which makes a new instance on every update rather than
        /// changing an old one.
        /// </summary>
        internal UgiTagReadState(
            UgiTag _tag, 
            bool _isVisible,
            int _totalReads,
            DateTime _mostRecentRead,
            double _mostRecentRssiI,
            double _mostRecentRssiQ,
            int [] _readHistory)
        {
            Tag = _tag;
            Timestamp = DateTime.Now;
            TotalReads = _totalReads;
            MostRecentRead = _mostRecentRead;
            MostRecentRssiI = _mostRecentRssiI;
            MostRecentRssiQ = _mostRecentRssiQ;
            IsVisible = _isVisible;
            ReadHistory = _readHistory;
        }

        public UgiTag Tag { get; private set; }

        public DateTime Timestamp { get; private set; }

        public bool IsVisible { get; private set; }

        public int TotalReads { get; private set; }

        public DateTime MostRecentRead { get; private set; }

        public double MostRecentRssiI { get; private set; }

        public double MostRecentRssiQ { get; private set; }

        public int [] ReadHistory { get; private set; }

        /// <summary>
        /// Each history entry becomes one character: 0 is '.', 1 to 9 is that digit, and 10 or more
        /// is '*'. For example, {0, 3, 12} gives ".3*". The history is shown only while the tag is
        /// visible.
        /// </summary>
        public string ReadHistoryString
        {
            get
            {
                if (ReadHistory != null)
                {
                    if (IsVisible)
                    {
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i != ReadHistory.Length; ++i)
                        {
                            int v = ReadHistory[i];

                            if (v == 0)
                                sb.Append(".");
                            else if (v >= 0x0a)
                                sb.Append("*");
                            else
                                sb.Append((char)(v + '0'));
                        }
                        return sb.ToString();
                    }
                    else
                    {
                        return "Not visible";
                    }
                }

                return "No read history";
            }
        }

        public override string ToString()
        {
            return
                "Timestamp=" + Timestamp
                + ", IsVisible=" + IsVisible
                + ", TotalReads=" + TotalReads
                + ", MostRecentRead=" + MostRecentRead
                + ", Rssi=" + MostRecentRssiI + "/" + MostRecentRssiQ
                + ", ReadHistory=" + ReadHistoryString;
        }
    }

    public class UgiTag
    {
        internal UgiTag(
            UgiEpc _epc,
            byte[] tid,
            byte[] user,
            byte[] reserved,
            DateTime firstReadTime)
        {
            Epc = _epc;
            TidBytes = tid;
            UserBytes = user;
            ReservedBytes = reserved;
            FirstRead = firstReadTime;
        }

        /// <summary>
        /// Replaces the memory bank arrays and swaps in a fresh UgiTagReadState. ReadState stays
        /// null until this runs for the first time.
        /// </summary>
        internal void Update(
            byte[] tid, 
            byte[] user, 
            byte[] reserved,
            bool isVisible,
            int totalReads,
            DateTime mostRecentRead,
            double mostRecentRssiI,
            double mostRecentRssiQ,
            int [] readHistory)
        {
            TidBytes = tid;
            UserBytes = user;
            ReservedBytes = reserved;
            ReadState = new UgiTagReadState(this, isVisible, totalReads, mostRecentRead, mostRecentRssiI, mostRecentRssiQ, readHistory);
        }

        /// <summary>
        /// Only the EPC changes here. Memory banks, first read time and read state are kept.
        /// </summary>
        internal void ChangeEpc(UgiEpc newEpc)
        {
            Epc = newEpc;
        }

        public UgiEpc Epc { get; private set; }

        public DateTime FirstRead { get; private set; }

        public byte [] TidBytes { get; private set; }

        public byte [] UserBytes { get; private set; }

        public byte [] ReservedBytes { get; private set; }

        public UgiTagReadState ReadState { get; private set; }

        public override string ToString()
        {
            string ret = 
                Epc.ToString()
                + ", FirstRead=" + FirstRead
                +", " + ReadState.ToString();
            if (TidBytes != null)
                ret = ret + ", tid=" + Util.ByteArrayToString(TidBytes);
            if (UserBytes != null)
                ret = ret + ", user=" + Util.ByteArrayToString(UserBytes);
            if (ReservedBytes != null)
                ret = ret + ", reserved=" + Util.ByteArrayToString(ReservedBytes);
            return ret;
        }
    }

    public class UgiUiUtil
    {
        public delegate void ChoiceDelegate(int choiceIndex, String choiceString);

        // Margins around dialog contents
        private const int DIALOG_BORDER_X = 20, DIALOG_BORDER_Y = 20;

        private const int DEFAULT_DIALOG_WIDTH = 500;
        private const float DEFAULT_FONT_SIZE = 16f;

        // How wide to make new dialogs
        public static int DialogWidth { get; set; }

        // Font size for new dialogs
        public static float FontSize { get; set; }

        static UgiUiUtil()
        {
            DialogWidth = DEFAULT_DIALOG_WIDTH;
            FontSize = DEFAULT_FONT_SIZE;
        }

        // Add a button with the given title and callback to the given dialog form.  If title
        // is null, no button is added and the current height is returned unaltered.  If title
        // is the empty string, the given defaultTitle is used.
        private static int AddButton(Form form, String title, String defaultTitle, int yPosition, Action del, double xPositionPercent)
        {
            if (title != null)
            {
                if (title == "")
                    title = defaultTitle;

                Button button = new Button();
                button.Font = new System.Drawing.Font(button.Font.Name, FontSize);
                button.AutoSize = true;
                button.Text = title;
                // Centres the button on a fraction of the form width. With a width of 500, two
                // buttons are centred at 150 and 350, and a single button at 250.
                button.Left = (int)(form.Width * xPositionPercent - button.Width / 2);
                button.Top = yPosition;
                button.Click += (sender, e) =>
                {
                    FormParams param = (FormParams)form.Tag;
                    // This must be set before Close, so the FormClosed handler sees that a button
                    // already handled the dismissal and does not also call the fallback delegate.
                    param.delegateCalled = true;
                    form.Hide();
                    form.Close();
                    OnFormClosed(form);
                    if (del != null) del();
                };

                form.Controls.Add(button);

                return button.Height + DIALOG_BORDER_Y;
            }

            // Did not add button, so don't add any height.
            return 0;
        }

        // Shown the specified dialog either as modal (i.e. calling thread will block until dialog
        // is reluctantly closed by user) or modless (i.e. showing the dialog returns immediately
        // and us left with a waiting dialog window until the user dismisses it.
        //
        // The dialog's elements are mostly straightforward:
        //
        // - Title for the enclosing window that holds the dialog box.
        // - 'Message' for the main message in the dialog.
        // - 'Choices', if non-null is are food for a list box from which the user must select.
        // - 'okButtonTitle', if nonnull, indicates button labeled with the ok title, and the given
        //    delegate will be called if user clicks it.
        // - 'cancelButtonTitle', similarly, causes a 'cancel' button to be added.
        // - 'okDelegate' and 'cancelDelate' are normal callback routines to be called if
        //   the user dismisses the alert.  If the delegate corresponding to the button the
        //   user presses is null, no delegate is called.
        // - 'choiceDelegate' is called if 'ok' is pressed and there are choices in the choice box shown.
        // - 'canClose' if false prevents the user from closing the dialog.
        // - 'modal', if true causes dialog to be shown modally.
        // - 'retDialogReference', if non-null, the dialog is stored as object[0].
        private static void ShowDialog(String title, String message, String[] choices, int initialSelectedIndex,
            String okButtonTitle, String cancelButtonTitle, Action okDelegate, Action cancelDelegate, ChoiceDelegate choiceDelegate,
            bool canClose, bool modal, object[] retDialogReference)
        {
            FormParams formParams = new FormParams();
            formParams.delegateCalled = false;
            formParams.canClose = canClose;
            formParams.modal = modal;

            Form form = new Form();
            // The form is stored before it is shown. A modal ShowDialog blocks, and the caller
            // still needs the reference to close the form or change its text while it is open.
            if (retDialogReference != null) retDialogReference[0] = form;
            form.Tag = formParams;
            form.FormBorderStyle = FormBorderStyle.FixedSingle;
            form.MinimizeBox = false;
            form.MaximizeBox = false;
            form.Text = title;
            form.Width = DialogWidth;
            // currentY tracks the top edge of the next control down the form. For example, a
            // 40-pixel message takes it from 20 to 80 before the list box or buttons are placed.
            int currentY = DIALOG_BORDER_Y;

            if (message != null)
            {
                Label label = new Label();
                label.Font = new System.Drawing.Font(label.Font.Name, FontSize);
                label.Text = message;
                label.Left = DIALOG_BORDER_X;
                label.Width = DialogWidth - DIALOG_BORDER_X * 2;
                label.Top = currentY;

                // Calculate height of text block
                // Set the label's MaximumSize in the Windows.Forms GUI before measuring.
                label.MaximumSize = new System.Drawing.Size(label.Width, 0);
                using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(1, 1))
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap))
                {
                    System.Drawing.SizeF size = g.MeasureString(label.Text, label.Font, label.Width);
                    label.Height = (int)Math.Ceiling(size.Height);
                }
                form.Controls.Add(label);
                currentY += label.Height + DIALOG_BORDER_Y;
            }

            ListBox listBox = null;
            if (choices != null)
            {
                listBox = new ListBox();
                listBox.Font = new System.Drawing.Font(listBox.Font.Name, FontSize);
                foreach (String choice in choices)
                    listBox.Items.Add(choice);
                // initialSelectedIndex must be -1 or a valid index into choices.
                listBox.SelectedIndex = initialSelectedIndex;
                listBox.Left = DIALOG_BORDER_X;
                listBox.Width = DialogWidth - DIALOG_BORDER_X * 2;
                listBox.Top = currentY;
                // The list box height is half the dialog width, so 250 pixels at the default width
                // of 500.
                listBox.Height = DialogWidth / 2;
                form.Controls.Add(listBox);
                currentY += listBox.Height + DIALOG_BORDER_Y;
            }

            // Buttons are placed at 30% and 70% of the width only when both are present. Otherwise
            // the one button is centred.
            int numButtons = (okButtonTitle != null ? 1 : 0) + (cancelButtonTitle != null ? 1 : 0);
            int a = AddButton(form, okButtonTitle, "Ok", currentY,
                () =>
                {
                    // When choices are present, Ok reports only through choiceDelegate and
                    // okDelegate is never called.
                    if (choices != null)
                    {
                        // It is possible that the user hit Ok without anything being selected.
                        // Just treat this case as a no-op.
                        if (choiceDelegate != null && listBox.SelectedIndex != -1)
                            choiceDelegate(listBox.SelectedIndex, choices[listBox.SelectedIndex]);
                    }
                    else if (okDelegate != null) okDelegate();
                }, numButtons == 2 ? 0.3 : 0.5);
            int b = AddButton(form, cancelButtonTitle, "Cancel", currentY, cancelDelegate, numButtons == 2 ? 0.7 : 0.5);
            // The buttons share a row, so only the taller one adds height.
            currentY += (a > b ? a : b);
            // The extra border space below the buttons leaves room for the window's title bar and
            // frame in the form height.
            form.Height = currentY + 2 * DIALOG_BORDER_Y;

            form.FormClosing += (sender, e) =>
            {
                // This also blocks Close calls made in code. Anything closing a dialog that cannot
                // be closed must set canClose to true first, as HideWaiting does.
                if (!formParams.canClose)
                    e.Cancel = true;
            };

            form.FormClosed += (sender, e) =>
            {
                OnFormClosed(form);

                // Send a cancel if the form is closed in a way other than pressing buttons.
                if (!formParams.delegateCalled)
                {
                    if (cancelDelegate != null) cancelDelegate();
                    else if (okDelegate != null) okDelegate();
                }
            };

            if (modal)
                form.ShowDialog();
            else
            {
                // Disable the toplevel window.   This is OK because this library only
                // displays one top level window anwyay.
                System.Windows.Application.Current.Windows[0].IsEnabled = false;
                form.Show();
            }
        }

        /// <summary>
        /// Only modeless dialogs disabled the main window, so only they enable it again here.
        /// </summary>
        private static void OnFormClosed(Form form)
        {
            FormParams param = (FormParams)form.Tag;
            if (!param.modal)
            {
                // Re-enable the toplevel window.   This is OK because this library only
                // displays one top level window anwyay.
                System.Windows.Application.Current.Windows[0].IsEnabled = true;
            }
        }

        /// <summary>
        /// Shows a (modal) dialog box with the specified title and message, and a set of selectable
        /// choices.  Pressing ok calls choiceDelegate with the index and value of the choice
        /// selected.  Cancel calls cancelDelete.
        /// If retDialogReference, then it is set to refer to the dialog (for auto-close purposes).
        /// </summary>
        public static void ShowChoices(
           String title, String message, String okButtonTitle, String cancelButtonTitle,
           String[] choices, int initialSelectedIndex, ChoiceDelegate choiceDelegate, Action cancelDelegate, object[] retDialogReference)
        {
            ShowDialog(title, message, choices, initialSelectedIndex, okButtonTitle, cancelButtonTitle, null, cancelDelegate, choiceDelegate, true, true, retDialogReference);
        }

        /// <summary>
        /// Shows a (modal) dialog box with the specified title and message.
        /// If retDialogReference, then it is set to refer to the dialog (for auto-close purposes).
        /// </summary>
        public static void ShowOkCancel(
            String title, String message, String okButtonTitle, String cancelButtonTitle,
            Action okDelegate, Action cancelDelegate, object[] retDialogReference)
        {
            // The dialog can be closed only when it has at least one button. Without a button, the
            // user would have no way to dismiss it.
            ShowDialog(title, message, null, 0, okButtonTitle, cancelButtonTitle, okDelegate, cancelDelegate, null, okButtonTitle != null || cancelButtonTitle != null, true, retDialogReference);
        }

        /// <summary>
        /// Shows a (modal) dialog box with the specified title and message.
        /// If retDialogReference, then it is set to refer to the dialog (for auto-close purposes).
        /// </summary>
        public static void ShowOk(
            String title, String message, String okButtonTitle,
            Action okDelegate, object[] retDialogReference)
        {
            ShowOkCancel(title, message, okButtonTitle, null, okDelegate, null, retDialogReference);
        }

        /// <summary>
        /// Closes the dialog without running any ok, cancel or choice delegate, because
        /// delegateCalled is set first. This does not change canClose.
        /// </summary>
        public static void CloseDialogWithoutCallingCompletion(Object dialog)
        {
            Form form = (Form)dialog;
            FormParams param = (FormParams)form.Tag;
            param.delegateCalled = true;
            form.Hide();
            form.Close();
            OnFormClosed(form);
        }

        /// <summary>
        /// Replaces the text of the first Label on the form. ShowDialog adds at most one Label,
        /// which holds the message.
        /// </summary>
        public static void UpdateDialogMessage(Object dialog, String message)
        {
            Form form = (Form)dialog;
            foreach (System.Windows.Forms.Control c in form.Controls)
            {
                if (c is System.Windows.Forms.Label)
                {
                    Label label = (Label)c;
                    label.Text = message;
                    break;
                }
            }
        }

        /// <summary>
        /// Shows a waiting (non-modal) dialog box with the specified message and
        /// an optional cancel button.
        /// </summary>
        public static void ShowWaiting(String message, Action cancelDelegate)
        {
            // Closing any earlier waiting dialog first means waitingDialog holds only one at a
            // time.
            HideWaiting();
            // The dialog can be closed by the user only when a cancel delegate is given. No button
            // is added, so closing the window runs cancelDelegate through the FormClosed fallback.
            ShowDialog("Waiting...", message + "...", null, 0, null, null, null, cancelDelegate, null, cancelDelegate != null, false, waitingDialog);
        }

        public static void ShowWaiting(String message)
        {
            ShowWaiting(message, null);
        }

 
        /// <summary>
        /// Hides the waiting dialog created by ShowWaiting.  No-op if none
        /// currently exists.
        /// </summary>
        public static void HideWaiting()
        {
            if (waitingDialog[0] != null)
            {
                Form form = (Form)waitingDialog[0];
                FormParams param = (FormParams)form.Tag;
                // Waiting dialogs may have been created with canClose false. Without this,
                // FormClosing would cancel the Close call.
                param.canClose = true;
                CloseDialogWithoutCallingCompletion(waitingDialog[0]);
                waitingDialog[0] = null;
            }
        }

        private class FormParams
        {
            internal bool delegateCalled;
            internal bool canClose;
            internal bool modal;
        }

        /// <summary>
        /// A single-slot array, so ShowDialog can store the waiting form in it through
        /// retDialogReference.
        /// </summary>
        static object[] waitingDialog = new object[1];
    }

    /// <summary>
    /// Describes one firmware update file and whether it suits the reader attached to the given
    /// Ugi.
    /// </summary>
    public class UgiFirmwareUpdateInfo
    {
        public String Name { get; private set; }
        public int Protocol { get; private set; }
        public String Notes { get; private set; }
        public Ugi.CompatibilityValues CompatibilityValue { get; private set; }
        public int SoftwareVersionMajor { get; private set; }
        public int SoftwareVersionMinor { get; private set; }
        public int SoftwareVersionBuild { get; private set; }
        public int CompatibilityMajor { get; private set; }
        public int CompatibilityMinor { get; private set; }
        public int CompatibilityBuild { get; private set; }

        // Date of last update building.
        public DateTime SofwareVersionDate { get; private set; }

        private Ugi ugi;
        private String compatibilityString;
        private HashSet<int> readerSerialNumbers;
        /// <summary>
        /// readerSerialNumbers is kept by reference. When it is null, the file is not limited to
        /// particular readers.
        /// </summary>
        internal UgiFirmwareUpdateInfo(
            Ugi ugi, 
            String name, 
            int protocol, 
            String compatibility, 
            String notes,
            HashSet<int> readerSerialNumbers)
        {
            this.ugi = ugi;
            Name = name;
            Protocol = protocol;
            this.compatibilityString = compatibility;
            Notes = notes;
            this.readerSerialNumbers = readerSerialNumbers;

            // The native check fills versionData as follows: index 0 is the compatibility value,
            // indexes 2 to 4 are the software major, minor and build numbers, and indexes 5 to 7
            // are the compatibility major, minor and build numbers. It writes the date as a
            // NUL-terminated byte string into the 20-byte buffer.
            int[] versionData = new int[8];
            byte[] date = new byte[20];
            UgiInternal._FirmwareCheckCompatibility(name, compatibility, versionData, date);

            Ugi.CompatibilityValues compat = (Ugi.CompatibilityValues)versionData[0];
            // For an invalid file, all version numbers are zero and SofwareVersionDate keeps its
            // default value.
            if (compat == Ugi.CompatibilityValues.Invalid)
            {
                SoftwareVersionMajor = 0;
                SoftwareVersionMinor = 0;
                SoftwareVersionBuild = 0;
                CompatibilityMajor = 0;
                CompatibilityMinor = 0;
                CompatibilityBuild = 0;
            }
            else
            {
                SoftwareVersionMajor = versionData[2];
                SoftwareVersionMinor = versionData[3];
                SoftwareVersionBuild = versionData[4];
                CompatibilityMajor = versionData[5];
                CompatibilityMinor = versionData[6];
                CompatibilityBuild = versionData[7];

                // Convert date from C string to C# string
                String dateString = null;
                // Only the bytes before the first NUL are decoded.
                for (int j = 0; j != date.Length; ++j)
                {
                    if (date[j] == '\0')
                    {
                        dateString = Encoding.UTF8.GetString(date, 0, j);
                        break;
                    }
                }

                // Convert string to DateTime
                DateTime dt;
                // Month and day may have one or two digits. If the text does not match, the date
                // falls back to default(DateTime) instead of throwing.
                try { dt = DateTime.ParseExact(dateString, "M-d-yyyy", System.Globalization.CultureInfo.InvariantCulture); }
                catch (FormatException) { dt = default(DateTime); }
                SofwareVersionDate = dt;
            }

            // This must run last. It sets CompatibilityValue, including the serial number check,
            // which the earlier native call does not apply.
            this.UpdateCompatibility();
        }

        /// <summary>
        /// Updates CompatibilityValue.  Useful if the ugi's serial number has changed.
        /// </summary>
        internal void UpdateCompatibility()
        {
            // First check if we know the update file is supposed to be applied to a different reader.
            if (this.readerSerialNumbers != null && !this.readerSerialNumbers.Contains(ugi.ReaderSerialNumber))
            {
                CompatibilityValue = Ugi.CompatibilityValues.Incompatible;
                return;
            }

            // Hande generic compatibility cases
            int[] versionData = new int[8];
            byte[] date = new byte[20];
            UgiInternal._FirmwareCheckCompatibility(Name, compatibilityString, versionData, date);

            CompatibilityValue = (Ugi.CompatibilityValues)versionData[0];
        }

        public override string ToString()
        {
            return "UgiFirmwareUpdateInfo: " + Name + ", " + Protocol + ", " + Notes + ", comnpatibility " + compatibilityString;
        }
    }
}
