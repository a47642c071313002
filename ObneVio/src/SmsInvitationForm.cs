/*
 * Builds a Windows Forms window that imports recipients from an .xlsx workbook through the
 * runEngine delegate. In the window the user can filter, search, sort, mark, add, edit, include or
 * exclude recipients, and each recipient gets a personalised text rendered from a placeholder
 * template. Edits that change the list or its inclusion flags run RecalculateStatuses, then
 * PopulateCityFilter and RefreshGrid, which rebuild the grid from the shared recipients list and
 * the markedRecipientIds set. The engine is reached only through text commands whose answers come
 * back as dictionaries, and stopEngine cancels a running command. Sending requires a successful
 * ConnectPhone first, and the message fields stay locked while SendItems runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ObneVio
{
    /// <summary>
    /// Owns the recipient list for the lifetime of the window. Every grid row is a projection of
    /// one SmsRecipient, linked back to it by the hidden id column.
    /// </summary>
    sealed class SmsInvitationForm : Form
    {
        /// <summary>
        /// Colour palette reused by every control and by the row highlighting in RefreshGrid.
        /// </summary>
        static readonly Color Purple = Color.FromArgb(53, 52, 111);
        static readonly Color Dark = Color.FromArgb(28, 27, 70);
        static readonly Color Pink = Color.FromArgb(242, 154, 178);
        static readonly Color Paper = Color.FromArgb(248, 245, 247);
        static readonly Color White = Color.FromArgb(255, 253, 252);
        static readonly Color Border = Color.FromArgb(222, 222, 222);

        /// <summary>
        /// These status texts are compared by exact string everywhere. RecalculateStatuses assigns
        /// the first five to unsent recipients, and SendItems copies whatever status text the
        /// engine reports.
        /// </summary>
        const string Ready = "ПОДГОТВЕНА";
        const string Invalid = "НЕВАЛИДЕН БРОЈ";
        const string Duplicate = "ДУПЛИКАТ";
        const string International = "НЕ Е +389 МОБИЛЕН";
        const string Skipped = "ИСКЛУЧЕНА";
        /// <summary>
        /// A result counts as sent, and later becomes locked against edits and status
        /// recalculation, only when its status equals this exact text.
        /// </summary>
        const string Sent = "ИСПРАТЕНА";
        const string Failed = "ГРЕШКА";
        /// <summary>
        /// Sentinel first item of the city combo box, meaning no city filter. MatchesCity and
        /// AddRecipient test for it by equality.
        /// </summary>
        const string AllCities = "СИТЕ ГРАДОВИ";
        /// <summary>
        /// Default template uses only placeholders that ValidateTemplate accepts, and it includes
        /// {име_презиме}, which satisfies the rule that a name field must be present.
        /// </summary>
        const string DefaultTemplate = "Почитуван/а {име_презиме},\r\n{организатор} Ве поканува на {настан}.\r\n{детали}\r\nСо почит, {организатор}";

        /// <summary>
        /// Takes a command line and a second argument that every call here passes as null, and
        /// returns the parsed answer. Every caller wraps it in try/catch and treats any exception
        /// as a failed step.
        /// </summary>
        readonly Func<string, string, Task<Dictionary<string, object>>> runEngine;
        readonly Action stopEngine;
        readonly JavaScriptSerializer serializer;
        readonly List<SmsRecipient> recipients;
        /// <summary>
        /// Ids whose pick checkbox is ticked. The set is kept outside the grid so marks survive
        /// RefreshGrid clearing and re-adding rows, and survive filtering. A fresh import clears it
        /// because imported ids start over.
        /// </summary>
        readonly HashSet<int> markedRecipientIds;

        TextBox excelBox, organizerBox, eventBox, detailsBox, templateBox, previewBox;
        ComboBox sheetBox, cityFilterBox, searchFieldBox, sortFieldBox, sortDirectionBox;
        TextBox searchBox;
        DataGridView grid;
        SplitContainer contentSplit;
        Label summaryLabel, selectionLabel, segmentLabel, monthlyLimitLabel, statusLabel;
        CheckBox consentBox;
        NumericUpDown delayBox;
        Button connectButton, selectedButton, batchButton, stopButton;
        Button excludeSelectedButton, includeSelectedButton, clearSearchButton, selectAllVisibleButton, clearVisibleSelectionButton;
        /// <summary>
        /// refreshingGrid silences GridCellValueChanged while rows are re-added, and
        /// updatingCityFilter silences the city combo while its items are rebuilt. busy drives
        /// SetBusy and OnFormClosing, and stopRequested tells a cancelled send apart from a real
        /// error.
        /// </summary>
        bool phoneConnected, busy, stopRequested, updatingCityFilter, refreshingGrid;
        readonly bool trialLimited;

        /// <summary>
        /// Controls are created before BuildUi so its methods can place and wire them. The
        /// delegates and the trial flag are stored before any engine call can happen.
        /// </summary>
        internal SmsInvitationForm(Func<string, string, Task<Dictionary<string, object>>> engineRunner, Action stopAction, string defaultEvent, bool limitToTrial = false)
        {
            serializer = MainForm.CreateJsonSerializer();
            recipients = new List<SmsRecipient>();
            markedRecipientIds = new HashSet<int>();
            excelBox = new TextBox(); sheetBox = new ComboBox(); cityFilterBox = new ComboBox();
            searchBox = new TextBox(); searchFieldBox = new ComboBox(); sortFieldBox = new ComboBox();
            sortDirectionBox = new ComboBox(); organizerBox = new TextBox(); eventBox = new TextBox();
            detailsBox = new TextBox(); templateBox = new TextBox(); previewBox = new TextBox();
            grid = new DataGridView(); summaryLabel = new Label(); selectionLabel = new Label(); segmentLabel = new Label();
            monthlyLimitLabel = new Label();
            statusLabel = new Label(); consentBox = new CheckBox(); delayBox = new NumericUpDown();
            runEngine = engineRunner;
            stopEngine = stopAction;
            trialLimited = limitToTrial;

            Text = "GalsaNix — SMS покани од Excel";
            AutoScaleMode = AutoScaleMode.Dpi;
            var usable = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Fits the window to the screen under the cursor, bounded to 1100–1320 wide. For
            // example, a 1920-pixel working area gives min(1320, 1888) = 1320, and a 1024-pixel
            // one gives max(1100, 992) = 1100.
            Width = Math.Min(1320, Math.Max(1100, usable.Width - 32));
            Height = Math.Min(940, Math.Max(700, usable.Height - 32));
            MinimumSize = new Size(1100, 700); StartPosition = FormStartPosition.CenterParent;
            BackColor = Paper; ForeColor = Dark; Font = BrandResources.Font(9F);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); BuildUi();
            // Splitter limits are applied only once the form is shown and its real width is known.
            // The width check above 850 keeps the 360 + 500 minimums within the container. The
            // monthly usage query also starts here, after the window is visible.
            Shown += delegate { if (contentSplit != null && contentSplit.Width > 850) { contentSplit.Panel1MinSize = 360; contentSplit.Panel2MinSize = 500; contentSplit.SplitterDistance = Math.Min(430, contentSplit.Width / 2); } RefreshMonthlyUsage(); };
            // These assignments come after BuildUi because setting eventBox and templateBox fires
            // TemplateChanged, which calls RefreshGrid. The final RefreshGrid shows the empty list
            // and sets the counters.
            eventBox.Text = defaultEvent ?? ""; templateBox.Text = DefaultTemplate; RefreshGrid();
        }

        void BuildUi()
        {
            // Five stacked rows: the brand header, the Excel picker, a fixed 66-pixel notice, the
            // content split that takes all remaining height, and the action area at the bottom.
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill; root.ColumnCount = 1; root.RowCount = 5;
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 66F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Padding = new Padding(18, 14, 18, 12); Controls.Add(root);

            TableLayoutPanel header = new TableLayoutPanel();
            header.AutoSize = true; header.Dock = DockStyle.Top; header.ColumnCount = 3;
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70F));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210F));
            PictureBox logo = new PictureBox(); logo.Image = BrandResources.Logo; logo.SizeMode = PictureBoxSizeMode.Zoom; logo.Width = 58; logo.Height = 58;
            header.Controls.Add(logo, 0, 0);
            Panel titles = new Panel(); titles.Dock = DockStyle.Fill; titles.Height = 64;
            titles.Controls.Add(new Label { Text = "GALSANIX", AutoSize = true, Left = 0, Top = 2, ForeColor = Purple, Font = BrandResources.Font(10F, FontStyle.Bold) });
            titles.Controls.Add(new Label { Text = "Персонализирани SMS покани", AutoSize = true, Left = 0, Top = 23, ForeColor = Dark, Font = BrandResources.Font(20F, FontStyle.Bold) });
            header.Controls.Add(titles, 1, 0);
            Label badge = new Label { Text = "ANDROID SMS  ·  1.9.11", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, BackColor = Pink, ForeColor = Dark, Font = BrandResources.Font(9F, FontStyle.Bold), Margin = new Padding(8, 7, 0, 12) };
            header.Controls.Add(badge, 2, 0); root.Controls.Add(header, 0, 0);

            TableLayoutPanel top = new TableLayoutPanel();
            // Six columns for label, path box, browse button, sheet label, sheet combo and load
            // button. Only the path box stretches.
            top.AutoSize = true; top.Dock = DockStyle.Top; top.ColumnCount = 6;
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145F));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 45F));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125F));
            top.BackColor = White; top.Padding = new Padding(10, 8, 10, 8);
            top.Controls.Add(FormLabel("Excel база:"), 0, 0);
            StyleTextBox(excelBox); top.Controls.Add(excelBox, 1, 0);
            top.Controls.Add(MakeButton("Избери Excel", ChooseExcel, 135, false), 2, 0);
            top.Controls.Add(FormLabel("Лист:"), 3, 0);
            sheetBox.DropDownStyle = ComboBoxStyle.DropDownList; sheetBox.Dock = DockStyle.Fill; sheetBox.BackColor = White; sheetBox.Margin = new Padding(3, 5, 3, 4);
            top.Controls.Add(sheetBox, 4, 0);
            top.Controls.Add(MakeButton("Вчитај", LoadRecipients, 115, true), 5, 0);
            root.Controls.Add(top, 0, 1);

            Label note = new Label(); note.Text = "ВАЖНО ПРЕД ИСПРАЌАЊЕ: Бројачот под полето „SMS шаблон“ постојано покажува колку знаци има текстот и колку SMS-пораки ќе се испратат. Една SMS-порака содржи до 70 кирилични, 160 стандардни латинични или 80 проширени GSM-знаци; подолг текст се брои како 2 или повеќе SMS. Програмата автоматски запира на 1.000 различни броеви или 5.000 SMS месечно.";
            note.Dock = DockStyle.Fill; note.BackColor = Color.FromArgb(250, 207, 220); note.ForeColor = Dark;
            note.Font = BrandResources.Font(9F, FontStyle.Bold); note.Padding = new Padding(12, 8, 12, 8);
            note.TextAlign = ContentAlignment.MiddleLeft; note.Margin = new Padding(0, 8, 0, 0); root.Controls.Add(note, 0, 2);

            // FixedPanel.Panel1 keeps the editor width constant when the window is resized, so the
            // recipient grid absorbs the change.
            contentSplit = new SplitContainer(); contentSplit.Dock = DockStyle.Fill;
            contentSplit.FixedPanel = FixedPanel.Panel1; contentSplit.Panel1.BackColor = White; contentSplit.Panel2.BackColor = White;
            contentSplit.Margin = new Padding(0, 10, 0, 8);
            BuildEditor(contentSplit.Panel1); BuildRecipientTable(contentSplit.Panel2); root.Controls.Add(contentSplit, 0, 3);

            TableLayoutPanel bottom = new TableLayoutPanel();
            bottom.AutoSize = true; bottom.Dock = DockStyle.Bottom; bottom.ColumnCount = 1;
            FlowLayoutPanel actions = new FlowLayoutPanel(); actions.AutoSize = true; actions.Dock = DockStyle.Top; actions.BackColor = White; actions.Padding = new Padding(8, 6, 8, 6);
            connectButton = MakeButton("1. Поврзи телефон", ConnectPhone, 165, false);
            selectedButton = MakeButton("2. Испрати избрана", SendSelected, 175, false);
            batchButton = MakeButton("3. Испрати ги подготвените", SendBatch, 220, true);
            stopButton = MakeButton("СТОП", StopSending, 85, false);
            stopButton.BackColor = Dark; stopButton.ForeColor = White; stopButton.UseVisualStyleBackColor = false;
            actions.Controls.Add(connectButton); actions.Controls.Add(selectedButton);
            actions.Controls.Add(new Label { Text = "Пауза:", AutoSize = true, Margin = new Padding(14, 12, 2, 0) });
            // The delay is limited to 5–60 seconds and defaults to 8. SendItems clamps the value
            // again before building the engine command.
            delayBox.Minimum = 5; delayBox.Maximum = 60; delayBox.Value = 8; delayBox.Width = 55; delayBox.Margin = new Padding(2, 7, 2, 0);
            actions.Controls.Add(delayBox);
            actions.Controls.Add(new Label { Text = "сек.", AutoSize = true, Margin = new Padding(2, 12, 8, 0) });
            actions.Controls.Add(batchButton); actions.Controls.Add(stopButton); bottom.Controls.Add(actions, 0, 0);
            consentBox.Text = "Потврдувам дека телефонските броеви се користат за дозволена комуникација.";
            consentBox.AutoSize = true; consentBox.Margin = new Padding(4, 6, 4, 2); bottom.Controls.Add(consentBox, 0, 1);
            statusLabel.Text = "Подготвено. Изберете Excel база со имиња и телефонски броеви.";
            statusLabel.AutoSize = true; statusLabel.ForeColor = Purple; statusLabel.Margin = new Padding(4, 5, 4, 2); bottom.Controls.Add(statusLabel, 0, 2);
            LinkLabel foot = new LinkLabel();
            foot.Text = "GalsaNix  ·  vendor.example ↗"; foot.AutoSize = true; foot.LinkColor = Purple; foot.Font = BrandResources.Font(8.5F, FontStyle.Bold); foot.Margin = new Padding(4, 3, 4, 2);
            foot.LinkClicked += delegate { Process.Start("https://www.vendor.example/"); }; bottom.Controls.Add(foot, 0, 3);
            root.Controls.Add(bottom, 0, 4);
        }

        /// <summary>
        /// Lays out the editor as a single 13-row column. Rows 6, 8 and 12 have fixed heights for
        /// the details, template and preview boxes, and every other row sizes to its content.
        /// </summary>
        void BuildEditor(Control panel)
        {
            TableLayoutPanel inner = new TableLayoutPanel();
            ScrollableControl sc = panel as ScrollableControl;
            // The auto-sizing inner table grows to its content. When the panel is shorter,
            // AutoScroll on the panel lets the editor scroll instead of clipping.
            if (sc != null) sc.AutoScroll = true;
            inner.Dock = DockStyle.Top; inner.AutoSize = true; inner.AutoSizeMode = AutoSizeMode.GrowAndShrink; inner.ColumnCount = 1; inner.RowCount = 13;
            inner.RowStyles.Add(new RowStyle(SizeType.AutoSize)); inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            inner.RowStyles.Add(new RowStyle(SizeType.AutoSize)); inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            inner.RowStyles.Add(new RowStyle(SizeType.AutoSize)); inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 72F)); inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 84F)); inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            inner.RowStyles.Add(new RowStyle(SizeType.AutoSize)); inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 90F));
            inner.Padding = new Padding(12);
            inner.Controls.Add(SectionLabel("Текст и персонализација"), 0, 0);
            inner.Controls.Add(FormLabel("Кој поканува (организатор):"), 0, 1);
            StyleTextBox(organizerBox); inner.Controls.Add(organizerBox, 0, 2);
            inner.Controls.Add(FormLabel("Настан:"), 0, 3);
            StyleTextBox(eventBox); inner.Controls.Add(eventBox, 0, 4);
            inner.Controls.Add(FormLabel("Датум, време, место или други детали:"), 0, 5);
            StyleMultiline(detailsBox); inner.Controls.Add(detailsBox, 0, 6);
            inner.Controls.Add(FormLabel("SMS шаблон:"), 0, 7);
            StyleMultiline(templateBox); inner.Controls.Add(templateBox, 0, 8);
            Label fields = new Label { Text = "Полиња: {име_презиме}, {име}, {презиме}, {град}, {организатор}, {настан}, {детали}, {телефон}", AutoSize = true, MaximumSize = new Size(380, 0), ForeColor = Color.FromArgb(82, 79, 105), Margin = new Padding(3, 5, 3, 4) };
            inner.Controls.Add(fields, 0, 9);
            segmentLabel.Text = "Бројач: 0 знаци  ·  0 SMS  ·  дозволено во 1 SMS: 70 кирилични / 160 латинични / 80 проширени"; segmentLabel.AutoSize = true; segmentLabel.MaximumSize = new Size(390, 0); segmentLabel.ForeColor = Purple;
            inner.Controls.Add(segmentLabel, 0, 10);
            monthlyLimitLabel.Text = "Месечно: се вчитува...  ·  максимум 1.000 броеви и 5.000 SMS";
            monthlyLimitLabel.AutoSize = true; monthlyLimitLabel.MaximumSize = new Size(390, 0);
            monthlyLimitLabel.ForeColor = Color.FromArgb(139, 74, 20); monthlyLimitLabel.Margin = new Padding(3, 2, 3, 4);
            inner.Controls.Add(monthlyLimitLabel, 0, 11);
            StyleMultiline(previewBox); previewBox.ReadOnly = true; previewBox.BackColor = Paper; inner.Controls.Add(previewBox, 0, 12);
            // Any keystroke in these four boxes re-renders every visible recipient through
            // RefreshGrid, so segment counts and the preview stay current.
            organizerBox.TextChanged += TemplateChanged; eventBox.TextChanged += TemplateChanged;
            detailsBox.TextChanged += TemplateChanged; templateBox.TextChanged += TemplateChanged;
            panel.Controls.Add(inner);
        }

        /// <summary>
        /// Lays out the grid panel in four rows: a title with the summary, the filter and search
        /// rows, the grid filling the remaining space, and the row action buttons.
        /// </summary>
        void BuildRecipientTable(Control panel)
        {
            TableLayoutPanel inner = new TableLayoutPanel();
            inner.Dock = DockStyle.Fill; inner.ColumnCount = 1; inner.RowCount = 4;
            inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            inner.Padding = new Padding(10);
            FlowLayoutPanel header = new FlowLayoutPanel(); header.AutoSize = true; header.Dock = DockStyle.Top; header.WrapContents = false;
            header.Controls.Add(SectionLabel("Приматели од Excel"));
            summaryLabel.AutoSize = true; summaryLabel.ForeColor = Purple; summaryLabel.Margin = new Padding(20, 4, 3, 0);
            header.Controls.Add(summaryLabel); inner.Controls.Add(header, 0, 0);

            TableLayoutPanel filters = new TableLayoutPanel();
            filters.AutoSize = true; filters.Dock = DockStyle.Top; filters.ColumnCount = 1; filters.RowCount = 2;

            FlowLayoutPanel filterRow = new FlowLayoutPanel(); filterRow.AutoSize = true; filterRow.Dock = DockStyle.Top; filterRow.WrapContents = true;
            Label cityLabel = new Label();
            cityLabel.Text = "Филтер по град:";
            cityLabel.AutoSize = true; cityLabel.ForeColor = Dark; cityLabel.Font = BrandResources.Font(9F, FontStyle.Bold);
            cityLabel.Margin = new Padding(3, 8, 6, 3);
            filterRow.Controls.Add(cityLabel);
            cityFilterBox.DropDownStyle = ComboBoxStyle.DropDownList; cityFilterBox.Width = 200; cityFilterBox.BackColor = White; cityFilterBox.Margin = new Padding(3, 3, 10, 5);
            // updatingCityFilter is true while PopulateCityFilter rebuilds the items. Refilling
            // the list therefore causes no intermediate refreshes, and the caller refreshes once
            // afterwards.
            cityFilterBox.SelectedIndexChanged += delegate { if (!updatingCityFilter) RefreshGrid(); };
            filterRow.Controls.Add(cityFilterBox);
            Label cityHint = new Label(); cityHint.Text = "Испраќањето на подготвената листа го почитува овој избор."; cityHint.AutoSize = true; cityHint.ForeColor = Color.FromArgb(82, 79, 105); cityHint.Margin = new Padding(3, 8, 3, 3); filterRow.Controls.Add(cityHint);
            filters.Controls.Add(filterRow, 0, 0);

            FlowLayoutPanel searchRow = new FlowLayoutPanel(); searchRow.AutoSize = true; searchRow.Dock = DockStyle.Top; searchRow.WrapContents = true;
            Label searchLabel = new Label();
            searchLabel.Text = "Пребарај:";
            searchLabel.AutoSize = true; searchLabel.ForeColor = Dark; searchLabel.Font = BrandResources.Font(9F, FontStyle.Bold);
            searchLabel.Margin = new Padding(3, 8, 6, 3);
            searchRow.Controls.Add(searchLabel);
            searchBox.Width = 170; searchBox.Margin = new Padding(3, 3, 5, 5);
            searchBox.TextChanged += delegate { RefreshGrid(); };
            searchRow.Controls.Add(searchBox);
            searchFieldBox.DropDownStyle = ComboBoxStyle.DropDownList; searchFieldBox.Width = 125;
            // MatchesSearch compares against these exact item texts, and the self-tests select
            // items by them. Renaming one here requires the same change there.
            searchFieldBox.Items.AddRange(new object[] { "Сите полиња", "Име и презиме", "Телефон", "Град", "Статус", "Excel ред" });
            searchFieldBox.SelectedIndex = 0; searchFieldBox.SelectedIndexChanged += delegate { RefreshGrid(); }; searchRow.Controls.Add(searchFieldBox);
            clearSearchButton = MakeButton("Исчисти", ClearSearch, 75, false); clearSearchButton.Margin = new Padding(2, 1, 10, 3);
            searchRow.Controls.Add(clearSearchButton);
            Label sortLabel = new Label();
            sortLabel.Text = "Сортирај:";
            sortLabel.AutoSize = true; sortLabel.ForeColor = Dark; sortLabel.Font = BrandResources.Font(9F, FontStyle.Bold);
            sortLabel.Margin = new Padding(3, 8, 5, 3);
            searchRow.Controls.Add(sortLabel);
            sortFieldBox.DropDownStyle = ComboBoxStyle.DropDownList; sortFieldBox.Width = 125;
            // VisibleRecipientsInSelectedOrder chooses its sort key by these exact texts. Any
            // other text falls back to sorting by full name.
            sortFieldBox.Items.AddRange(new object[] { "Име и презиме", "Презиме", "Град", "Телефон", "Статус", "Excel ред" });
            sortFieldBox.SelectedIndex = 0; sortFieldBox.SelectedIndexChanged += delegate { RefreshGrid(); }; searchRow.Controls.Add(sortFieldBox);
            sortDirectionBox.DropDownStyle = ComboBoxStyle.DropDownList; sortDirectionBox.Width = 105;
            sortDirectionBox.Items.AddRange(new object[] { "Растечки", "Опаѓачки" }); sortDirectionBox.SelectedIndex = 0;
            sortDirectionBox.SelectedIndexChanged += delegate { RefreshGrid(); }; searchRow.Controls.Add(sortDirectionBox);
            filters.Controls.Add(searchRow, 0, 1);
            inner.Controls.Add(filters, 0, 1);

            grid.Dock = DockStyle.Fill; grid.ReadOnly = false; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false; grid.MultiSelect = true; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.EditMode = DataGridViewEditMode.EditOnEnter;
            grid.RowHeadersVisible = false; grid.BackgroundColor = White; grid.BorderStyle = BorderStyle.FixedSingle;
            grid.GridColor = Border; grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Dark; grid.ColumnHeadersDefaultCellStyle.ForeColor = White;
            grid.ColumnHeadersDefaultCellStyle.Font = BrandResources.Font(8.4F, FontStyle.Bold);
            grid.ColumnHeadersHeight = 34; grid.DefaultCellStyle.Font = BrandResources.Font(8.4F);
            grid.DefaultCellStyle.SelectionBackColor = Pink; grid.DefaultCellStyle.SelectionForeColor = Dark;
            // Only the pick column is editable. The loop below makes every other column read-only,
            // so EditOnEnter affects only the checkboxes.
            var pickColumn = new DataGridViewCheckBoxColumn();
            pickColumn.Name = "pick"; pickColumn.HeaderText = "Избор"; pickColumn.Width = 55; pickColumn.ReadOnly = false; grid.Columns.Add(pickColumn);
            // The hidden id column is how rows map back to recipients. SelectedRecipient,
            // RefreshGrid and the pick handlers all parse it.
            grid.Columns.Add("id", "ID"); grid.Columns["id"].Visible = false;
            grid.Columns.Add("row", "Excel ред"); grid.Columns.Add("name", "Име и презиме"); grid.Columns.Add("city", "Град");
            grid.Columns.Add("phone", "Телефон"); grid.Columns.Add("segments", "SMS"); grid.Columns.Add("status", "Статус");
            foreach (DataGridViewColumn col in grid.Columns) { if (col.Name != "pick") col.ReadOnly = true; }
            grid.Columns["row"].Width = 75; grid.Columns["name"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            grid.Columns["city"].Width = 110; grid.Columns["phone"].Width = 135; grid.Columns["segments"].Width = 50; grid.Columns["status"].Width = 145;
            // A checkbox toggle would otherwise stay uncommitted until the cell loses focus.
            // Committing on the dirty notification makes CellValueChanged fire immediately, so the
            // mark set updates on click.
            grid.CurrentCellDirtyStateChanged += delegate { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            grid.CellValueChanged += GridCellValueChanged;
            grid.SelectionChanged += delegate { ShowPreview(); }; grid.CellDoubleClick += delegate { EditRecipient(this, EventArgs.Empty); }; inner.Controls.Add(grid, 0, 2);

            FlowLayoutPanel simpleActions = new FlowLayoutPanel();
            simpleActions.AutoSize = true;
            simpleActions.Dock = DockStyle.Top;
            simpleActions.Controls.Add(MakeButton("Додај примач", AddRecipient, 125, false));
            simpleActions.Controls.Add(MakeButton("Измени избран", EditRecipient, 135, false));
            excludeSelectedButton = MakeButton("Исклучи избрани", ExcludeSelected, 145, false);
            includeSelectedButton = MakeButton("Вклучи избрани", IncludeSelected, 145, false);
            simpleActions.Controls.Add(excludeSelectedButton);
            simpleActions.Controls.Add(includeSelectedButton);
            selectAllVisibleButton = MakeButton("Означи ги сите", SelectAllVisible, 130, false);
            clearVisibleSelectionButton = MakeButton("Тргни ознаки", ClearVisibleSelection, 125, false);
            simpleActions.Controls.Add(selectAllVisibleButton);
            simpleActions.Controls.Add(clearVisibleSelectionButton);
            selectionLabel.AutoSize = true; selectionLabel.ForeColor = Purple; selectionLabel.Margin = new Padding(10, 10, 3, 3);
            simpleActions.Controls.Add(selectionLabel);
            simpleActions.Controls.Add(new Label { Text = "„Сите“ важи за моментално прикажаните резултати.", AutoSize = true, ForeColor = Color.FromArgb(82, 79, 105), Margin = new Padding(10, 10, 3, 3) });
            inner.Controls.Add(simpleActions, 0, 3);

            // Seeds the combo with the sentinel item under the guard so no refresh runs while the
            // layout is still being built.
            updatingCityFilter = true;
            cityFilterBox.Items.Add(AllCities); cityFilterBox.SelectedIndex = 0; updatingCityFilter = false;
            panel.Controls.Add(inner);
        }


        static Label FormLabel(string text) { return new Label { Text = text, AutoSize = true, ForeColor = Dark, Margin = new Padding(3, 8, 3, 3) }; }
        static Label SectionLabel(string text) { return new Label { Text = text, AutoSize = true, ForeColor = Dark, Font = BrandResources.Font(10.5F, FontStyle.Bold), Margin = new Padding(3, 2, 3, 5) }; }
        static void StyleTextBox(TextBox box) { box.Dock = DockStyle.Fill; box.BackColor = White; box.ForeColor = Dark; box.Margin = new Padding(3, 4, 3, 4); }
        /// <summary>
        /// Builds on StyleTextBox, so multiline boxes share its docking, colours and margins.
        /// </summary>
        static void StyleMultiline(TextBox box) { StyleTextBox(box); box.Multiline = true; box.ScrollBars = ScrollBars.Vertical; }

        /// <summary>
        /// Primary buttons are filled purple with no border, and secondary ones are paper-coloured
        /// with a one-pixel purple border. The handler is attached here, so callers only keep a
        /// reference when they need to enable or disable the button later.
        /// </summary>
        Button MakeButton(string text, EventHandler handler, int width, bool primary)
        {
            Button b = new Button(); b.Text = text; b.Width = width; b.Height = 34; b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Purple; b.FlatAppearance.BorderSize = primary ? 0 : 1; b.BackColor = primary ? Purple : Paper;
            b.ForeColor = primary ? White : Purple; b.Font = BrandResources.Font(8.6F, FontStyle.Bold); b.Margin = new Padding(4); b.Click += handler; return b;
        }

        /// <summary>
        /// Wraps a value in double quotes for an engine command line after turning any inner double
        /// quote into a single quote. For example, a"b becomes "a'b", and null becomes "".
        /// </summary>
        internal static string Quote(string value) { return "\"" + (value ?? "").Replace("\"", "'") + "\""; }

        /// <summary>
        /// Asks for a workbook, lists its sheets through the "sheets" command, selects the first
        /// sheet and then imports it. A missing "sheets" key makes the dictionary indexer throw,
        /// and the catch below reports that.
        /// </summary>
        async void ChooseExcel(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "Excel датотеки (*.xlsx)|*.xlsx";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                excelBox.Text = dialog.FileName;
                try
                {
                    SetBusy(true, "Ги читам Excel-листовите...");
                    Dictionary<string, object> result = await runEngine("sheets " + Quote(dialog.FileName), null);
                    sheetBox.Items.Clear();
                    ArrayList sheets = result["sheets"] as ArrayList;
                    if (sheets != null) foreach (object sheet in sheets) sheetBox.Items.Add(sheet.ToString());
                    if (sheetBox.Items.Count > 0) sheetBox.SelectedIndex = 0;
                    await LoadRecipientsAsync();
                }
                catch (Exception error) { ShowError(error); }
                finally { SetBusy(false, null); }
            }
        }

        /// <summary>
        /// Click handler for the load button. It wraps the shared import in the busy state and
        /// reports errors to the user.
        /// </summary>
        async void LoadRecipients(object sender, EventArgs e)
        {
            try { SetBusy(true, "Ја вчитувам базата со приматели..."); await LoadRecipientsAsync(); }
            catch (Exception error) { ShowError(error); }
            finally { SetBusy(false, null); }
        }

        /// <summary>
        /// Imports the selected sheet, replacing the whole recipient list and clearing all marks,
        /// then runs the status, city and grid pipeline. The path must name an existing file,
        /// otherwise it throws before any engine call.
        /// </summary>
        async Task LoadRecipientsAsync()
        {
            if (!File.Exists(excelBox.Text)) throw new Exception("Изберете валидна Excel (.xlsx) датотека.");
            // When no sheet is selected an empty name is passed, and the engine's answer may name
            // the sheet it actually read.
            string command = "sms-import " + Quote(excelBox.Text) + " --sheet " + Quote(sheetBox.SelectedItem == null ? "" : sheetBox.SelectedItem.ToString());
            Dictionary<string, object> result = await runEngine(command, null);
            recipients.Clear();
            markedRecipientIds.Clear();
            ArrayList items = result["records"] as ArrayList;
            // Entries that are not dictionaries are skipped silently. Each dictionary becomes one
            // recipient through SmsRecipient.FromDictionary.
            if (items != null) foreach (object item in items) { Dictionary<string, object> map = item as Dictionary<string, object>; if (map != null) recipients.Add(SmsRecipient.FromDictionary(map)); }
            object reportedSheet;
            if (result.TryGetValue("sheet", out reportedSheet) && reportedSheet != null)
            {
                // Re-selects the sheet the engine reports. sheetBox has no change handler, so this
                // does not trigger another import.
                int sheetIndex = sheetBox.Items.IndexOf(reportedSheet.ToString());
                if (sheetIndex >= 0) sheetBox.SelectedIndex = sheetIndex;
            }
            RecalculateStatuses(); PopulateCityFilter(AllCities); RefreshGrid(-1); statusLabel.Text = "Excel базата е вчитана. Изберете град или оставете „СИТЕ ГРАДОВИ“.";
        }

        /// <summary>
        /// Collects name, phone and city through three prompts, where a null result means the
        /// prompt was cancelled. The phone is not checked here: RecalculateStatuses later marks it
        /// Invalid, International or Duplicate as needed. The city filter is switched to the new
        /// city so the new row is visible and selected.
        /// </summary>
        void AddRecipient(object sender, EventArgs e)
        {
            string fullName = PromptDialog.Show(this, "Внесете име и презиме:", "", false);
            if (fullName == null) return;
            fullName = fullName.Trim();
            if (fullName == "") { MessageBox.Show(this, "Внесете име и презиме.", "Нов примач", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            string rawPhone = PromptDialog.Show(this, "Внесете мобилен телефон:", "", false);
            if (rawPhone == null) return;
            // The city prompt is pre-filled with the current filter city, or left empty when the
            // filter shows all cities.
            string city = SelectedCity() == AllCities ? "" : SelectedCity();
            string cityValue = PromptDialog.Show(this, "Град:", city, false);
            if (cityValue == null) return;
            SmsRecipient recipient = NewRecipient(fullName, rawPhone, cityValue);
            recipients.Add(recipient); RecalculateStatuses(); PopulateCityFilter(recipient.City == "" ? AllCities : recipient.City); RefreshGrid(recipient.Id);
        }

        /// <summary>
        /// Lets the user change an unsent recipient. The phone prompt shows the normalised number
        /// when there is one and the raw text otherwise. Saving also clears Excluded, so editing
        /// puts an excluded recipient back on the list.
        /// </summary>
        void EditRecipient(object sender, EventArgs e)
        {
            SmsRecipient recipient = SelectedRecipient();
            if (recipient == null) { MessageBox.Show(this, "Изберете примач од табелата.", "Примач", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (recipient.Status == Sent) { MessageBox.Show(this, "Веќе испратен примач не може да се менува.", "Примач", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            string fullName = PromptDialog.Show(this, "Име и презиме:", recipient.FullName, false);
            if (fullName == null) return;
            string rawPhone = PromptDialog.Show(this, "Мобилен телефон:", recipient.Phone == "" ? recipient.RawPhone : recipient.Phone, false);
            if (rawPhone == null) return;
            string city = PromptDialog.Show(this, "Град:", recipient.City, false);
            if (city == null) return;
            SetName(recipient, fullName.Trim()); recipient.RawPhone = rawPhone.Trim(); recipient.Phone = NormalizePhone(rawPhone); recipient.City = city.Trim(); recipient.Excluded = false;
            RecalculateStatuses(); PopulateCityFilter(recipient.City == "" ? AllCities : recipient.City); RefreshGrid(recipient.Id);
        }

        /// <summary>
        /// Keeps markedRecipientIds in step with the pick checkboxes. Changes raised while
        /// RefreshGrid re-adds rows are ignored, because those rows already reflect the set.
        /// </summary>
        void GridCellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (refreshingGrid || e.RowIndex < 0 || e.ColumnIndex != grid.Columns["pick"].Index) return;
            DataGridViewRow row = grid.Rows[e.RowIndex];
            int id;
            if (!int.TryParse(Convert.ToString(row.Cells["id"].Value), out id)) return;
            // An unset checkbox cell value counts as unticked.
            bool checkedNow = Convert.ToBoolean(row.Cells["pick"].Value ?? false);
            if (checkedNow) markedRecipientIds.Add(id); else markedRecipientIds.Remove(id);
            UpdateSelectionLabel();
        }

        /// <summary>
        /// Ticked rows take priority: if any visible recipient is ticked, only the ticked ones are
        /// used. Otherwise the highlighted grid rows are used. Both paths re-apply the view filter,
        /// so ticked but hidden recipients are never changed.
        /// </summary>
        List<SmsRecipient> RecipientsChosenForListChange()
        {
            List<SmsRecipient> marked = recipients.Where(item => MatchesViewFilter(item) && markedRecipientIds.Contains(item.Id)).ToList();
            if (marked.Count > 0) return marked;

            HashSet<int> selectedIds = new HashSet<int>();
            foreach (DataGridViewRow row in grid.SelectedRows)
            {
                int id;
                if (int.TryParse(Convert.ToString(row.Cells["id"].Value), out id)) selectedIds.Add(id);
            }
            return recipients.Where(item => MatchesViewFilter(item) && selectedIds.Contains(item.Id)).ToList();
        }

        /// <summary>
        /// Adds every recipient that passes the current city and search filter to the marks. Marks
        /// on hidden recipients are kept, and RefreshGrid redraws the ticks.
        /// </summary>
        void SelectAllVisible(object sender, EventArgs e)
        {
            foreach (SmsRecipient item in recipients.Where(MatchesViewFilter)) markedRecipientIds.Add(item.Id);
            RefreshGrid();
            statusLabel.Text = "Означени се сите моментално прикажани приматели.";
        }

        /// <summary>
        /// Unmarks only the visible recipients. Clearing the grid selection first makes RefreshGrid
        /// find no current recipient, so no row is re-selected afterwards.
        /// </summary>
        void ClearVisibleSelection(object sender, EventArgs e)
        {
            foreach (int id in recipients.Where(MatchesViewFilter).Select(item => item.Id).ToList()) markedRecipientIds.Remove(id);
            grid.ClearSelection();
            RefreshGrid();
            statusLabel.Text = "Тргнати се ознаките од моментално прикажаните приматели.";
        }

        void ExcludeSelected(object sender, EventArgs e) { ChangeSelectedListState(true); }
        void IncludeSelected(object sender, EventArgs e) { ChangeSelectedListState(false); }

        /// <summary>
        /// Sets or clears Excluded on the chosen recipients, skipping any that are already Sent.
        /// The statuses are then recalculated, so an excluded recipient becomes Skipped and an
        /// included one goes back through the validity checks.
        /// </summary>
        void ChangeSelectedListState(bool excluded)
        {
            List<SmsRecipient> chosen = RecipientsChosenForListChange();
            if (chosen.Count == 0) { MessageBox.Show(this, "Означете еден или повеќе приматели.", "Избор на приматели", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            int changed = 0, sentSkipped = 0;
            foreach (SmsRecipient item in chosen)
            {
                if (item.Status == Sent) { sentSkipped++; continue; }
                item.Excluded = excluded; changed++;
            }
            RecalculateStatuses(); RefreshGrid();
            statusLabel.Text = (excluded ? "Исклучени " : "Вклучени ") + changed + " избрани приматели." + (sentSkipped > 0 ? " Веќе испратени и непроменети: " + sentSkipped + "." : "");
        }

        /// <summary>
        /// Ids continue from the highest id in the list. For example, ids 1, 5 and 3 give 6, and an
        /// empty list gives 1. SourceRow holds a non-numeric label, so ExcelRowSortKey groups
        /// manual entries apart from numbered Excel rows.
        /// </summary>
        SmsRecipient NewRecipient(string fullName, string rawPhone, string city)
        {
            SmsRecipient recipient = new SmsRecipient();
            recipient.Id = recipients.Count == 0 ? 1 : recipients.Max(item => item.Id) + 1;
            recipient.SourceRow = "Рачно";
            SetName(recipient, fullName);
            recipient.RawPhone = rawPhone.Trim();
            recipient.Phone = NormalizePhone(rawPhone);
            recipient.City = (city ?? "").Trim();
            recipient.Status = Ready;
            return recipient;
        }

        /// <summary>
        /// Splits on runs of whitespace. For example, " Ана Марија Петрова " gives FullName "Ана
        /// Марија Петрова", FirstName "Ана" and LastName "Марија Петрова". A single word leaves
        /// LastName empty.
        /// </summary>
        static void SetName(SmsRecipient recipient, string fullName)
        {
            string[] parts = Regex.Split(fullName.Trim(), "\\s+");
            recipient.FullName = fullName.Trim();
            recipient.FirstName = parts.Length == 0 ? "" : parts[0];
            recipient.LastName = parts.Length <= 1 ? "" : string.Join(" ", parts.Skip(1).ToArray());
        }

        /// <summary>
        /// Assigns statuses in list order, checking in turn: Sent left untouched, Skipped, Invalid,
        /// International, Duplicate, then Ready. Only the first unsent occurrence of a number, and
        /// only numbers already sent earlier in the list, count as seen. A Failed recipient is
        /// re-evaluated here too and usually returns to Ready.
        /// </summary>
        void RecalculateStatuses()
        {
            HashSet<string> seen = new HashSet<string>();
            foreach (SmsRecipient item in recipients)
            {
                if (item.Status == Sent) { if (item.Phone != "") seen.Add(item.Phone); continue; }
                if (item.Excluded) { item.Status = Skipped; continue; }
                if (item.Phone == "") { item.Status = Invalid; continue; }
                // Accepts only +389 followed by 7 and seven more digits. For example, +38970111111
                // passes, while +38923111111 or +4915112345678 get the International status.
                if (!Regex.IsMatch(item.Phone, "^\\+3897\\d{7}$")) { item.Status = International; continue; }
                if (seen.Contains(item.Phone)) { item.Status = Duplicate; continue; }
                item.Status = Ready; seen.Add(item.Phone);
            }
        }

        string SelectedCity()
        {
            return cityFilterBox.SelectedItem == null ? AllCities : cityFilterBox.SelectedItem.ToString();
        }

        /// <summary>
        /// With the sentinel selected, every recipient matches. Otherwise cities are compared
        /// case-insensitively under the current culture, and recipients with an empty city appear
        /// only under all cities.
        /// </summary>
        bool MatchesCity(SmsRecipient recipient)
        {
            string selectedCity = SelectedCity();
            if (selectedCity == AllCities) return true;
            return string.Equals(recipient.City ?? "", selectedCity, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Clearing the box and resetting the field each fire their change handlers, so the grid
        /// refreshes without an explicit call.
        /// </summary>
        void ClearSearch(object sender, EventArgs e)
        {
            searchBox.Clear();
            searchFieldBox.SelectedIndex = 0;
            searchBox.Focus();
        }

        /// <summary>
        /// An empty or whitespace-only query matches everything. The field choice is compared by
        /// its item text, and any unrecognised choice, including the first item, searches every
        /// field.
        /// </summary>
        bool MatchesSearch(SmsRecipient recipient)
        {
            string query = searchBox.Text.Trim();
            if (query == "") return true;
            string field = searchFieldBox.SelectedItem == null ? "Сите полиња" : searchFieldBox.SelectedItem.ToString();
            if (field == "Име и презиме") return ContainsSearch(recipient.FullName, query) || ContainsSearch(recipient.FirstName, query) || ContainsSearch(recipient.LastName, query);
            if (field == "Телефон") return PhoneMatchesSearch(recipient, query);
            if (field == "Град") return ContainsSearch(recipient.City, query);
            if (field == "Статус") return ContainsSearch(recipient.Status, query);
            if (field == "Excel ред") return ContainsSearch(recipient.SourceRow, query);
            return ContainsSearch(recipient.FullName, query) || ContainsSearch(recipient.FirstName, query) || ContainsSearch(recipient.LastName, query)
                || PhoneMatchesSearch(recipient, query) || ContainsSearch(recipient.City, query) || ContainsSearch(recipient.Status, query) || ContainsSearch(recipient.SourceRow, query);
        }

        /// <summary>
        /// Case-insensitive substring test under the current culture. A null value or query is
        /// treated as empty, and an empty query always matches.
        /// </summary>
        static bool ContainsSearch(string value, string query)
        {
            return (value ?? "").IndexOf(query ?? "", StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Tries plain substring matching first, then compares digits only, turning a leading 0
        /// into 389. For example, query 0702 becomes 389702, which is found in 38970222222 from
        /// +38970222222.
        /// </summary>
        static bool PhoneMatchesSearch(SmsRecipient recipient, string query)
        {
            if (ContainsSearch(recipient.Phone, query) || ContainsSearch(recipient.RawPhone, query)) return true;
            string digits = Regex.Replace((recipient.Phone ?? "") + " " + (recipient.RawPhone ?? ""), "\\D", "");
            string queryDigits = Regex.Replace(query ?? "", "\\D", "");
            if (queryDigits.StartsWith("0")) queryDigits = "389" + queryDigits.Substring(1);
            return queryDigits != "" && digits.Contains(queryDigits);
        }

        /// <summary>
        /// The grid, the marks, the select-all and clear actions and the selection label use this
        /// combined filter. SendBatch uses only the city part.
        /// </summary>
        bool MatchesViewFilter(SmsRecipient recipient)
        {
            return MatchesCity(recipient) && MatchesSearch(recipient);
        }

        List<SmsRecipient> VisibleRecipientsInSelectedOrder()
        {
            IEnumerable<SmsRecipient> visible = recipients.Where(MatchesViewFilter);
            string field = sortFieldBox.SelectedItem == null ? "Име и презиме" : sortFieldBox.SelectedItem.ToString();
            bool descending = sortDirectionBox.SelectedItem != null && sortDirectionBox.SelectedItem.ToString() == "Опаѓачки";
            Func<SmsRecipient, string> key;
            if (field == "Презиме") key = item => (item.LastName ?? "") + "\u0001" + (item.FirstName ?? "");
            else if (field == "Град") key = item => (item.City ?? "") + "\u0001" + (item.LastName ?? "") + "\u0001" + (item.FirstName ?? "");
            else if (field == "Телефон") key = item => item.Phone == "" ? (item.RawPhone ?? "") : item.Phone;
            else if (field == "Статус") key = item => (item.Status ?? "") + "\u0001" + (item.LastName ?? "");
            else if (field == "Excel ред") key = item => ExcelRowSortKey(item.SourceRow);
            else key = item => item.FullName ?? "";
            return (descending ? visible.OrderByDescending(key, StringComparer.CurrentCultureIgnoreCase) : visible.OrderBy(key, StringComparer.CurrentCultureIgnoreCase)).ToList();
        }

        /// <summary>
        /// Numeric rows become ten-digit zero-padded keys, so 9 and 12 compare as 0000000009 and
        /// 0000000012 rather than as text. Non-numeric rows such as manual entries get a ten-Z
        /// prefix, which keeps them grouped together.
        /// </summary>
        static string ExcelRowSortKey(string sourceRow)
        {
            int value;
            return int.TryParse(sourceRow, out value) ? value.ToString("D10") : "ZZZZZZZZZZ" + (sourceRow ?? "");
        }

        /// <summary>
        /// Rebuilds the city list from the recipients, trimmed and de-duplicated
        /// case-insensitively, where the first spelling met is kept. It then re-selects the
        /// preferred city, or the current one when preferred is blank. The lookup is an exact item
        /// match, so a city not found in the list falls back to the sentinel.
        /// </summary>
        void PopulateCityFilter(string preferred)
        {
            string keepCity = string.IsNullOrWhiteSpace(preferred) ? SelectedCity() : preferred.Trim();
            List<string> cities = recipients.Select(item => (item.City ?? "").Trim()).Where(value => value != "").Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase).ToList();
            updatingCityFilter = true;
            cityFilterBox.Items.Clear();
            cityFilterBox.Items.Add(AllCities);
            foreach (string city in cities) cityFilterBox.Items.Add(city);
            int index = cityFilterBox.Items.IndexOf(keepCity);
            cityFilterBox.SelectedIndex = index >= 0 ? index : 0;
            updatingCityFilter = false;
        }

        /// <summary>
        /// Rebuilds every row from the filtered, sorted list and keeps the selection by id. It uses
        /// the explicit selectId, or else the recipient selected before the rebuild. The counters
        /// cover visible rows only. The selection label and the preview are updated after the guard
        /// is lifted.
        /// </summary>
        void RefreshGrid(int selectId = -1)
        {
            SmsRecipient current = SelectedRecipient();
            if (selectId < 0 && current != null) selectId = current.Id;
            refreshingGrid = true;
            try
            {
                grid.Rows.Clear();
                int ready = 0, problem = 0, skipped = 0, sent = 0;
                List<SmsRecipient> visible = VisibleRecipientsInSelectedOrder();
                foreach (SmsRecipient item in visible)
                {
                    // An invalid template makes Render throw, and the row then shows 0 segments
                    // instead of stopping the rebuild.
                    int segments = 0; try { segments = SegmentCount(Render(item)); } catch { }
                    // Values must follow the column order set up in BuildRecipientTable: pick, id,
                    // row, name, city, phone, segments, status.
                    int rowIndex = grid.Rows.Add(markedRecipientIds.Contains(item.Id), item.Id, item.SourceRow, item.FullName, item.City, item.Phone == "" ? item.RawPhone : item.Phone, segments, item.Status);
                    DataGridViewRow row = grid.Rows[rowIndex];
                    if (item.Status == Ready) { row.DefaultCellStyle.BackColor = Color.FromArgb(229, 244, 231); ready++; }
                    else if (item.Status == Sent) { row.DefaultCellStyle.BackColor = Color.FromArgb(228, 240, 250); sent++; }
                    else if (item.Status == Skipped) { row.DefaultCellStyle.BackColor = Color.FromArgb(236, 239, 241); skipped++; }
                    else { row.DefaultCellStyle.BackColor = item.Status == Duplicate ? Color.FromArgb(255, 243, 205) : Color.FromArgb(252, 228, 228); problem++; }
                }
                grid.ClearSelection();
                foreach (DataGridViewRow row in grid.Rows)
                {
                    int id;
                    if (int.TryParse(Convert.ToString(row.Cells["id"].Value), out id) && id == selectId) { row.Selected = true; break; }
                }
                summaryLabel.Text = "Прикажани " + visible.Count + " од " + recipients.Count + "  ·  Подготвени " + ready + "  ·  Проблем " + problem + "  ·  Исклучени " + skipped + "  ·  Испратени " + sent;
            }
            finally { refreshingGrid = false; }
            UpdateSelectionLabel();
            ShowPreview();
        }

        void UpdateSelectionLabel()
        {
            // Counts only marks on currently visible recipients, so hidden marks do not appear in
            // the number.
            int marked = recipients.Count(item => MatchesViewFilter(item) && markedRecipientIds.Contains(item.Id));
            selectionLabel.Text = "Означени: " + marked;
        }

        /// <summary>
        /// Replaces the live recipient list with three test entries and checks that a multi-row
        /// exclusion and re-inclusion work. It returns true only if the grid allows multi-select,
        /// the pick column exists and both state changes hit exactly the two marked entries.
        /// </summary>
        internal bool MultiSelectSelfTest()
        {
            recipients.Clear();
            markedRecipientIds.Clear();
            // Each is added before the next is made, since NewRecipient numbers from the list.
            SmsRecipient first = NewRecipient("Тест Еден", "+38970111111", "СКОПЈЕ"); recipients.Add(first);
            SmsRecipient second = NewRecipient("Тест Два", "+38970222222", "БИТОЛА"); recipients.Add(second);
            SmsRecipient third = NewRecipient("Тест Три", "+38970333333", "ШТИП"); recipients.Add(third);
            RecalculateStatuses(); PopulateCityFilter(AllCities);
            markedRecipientIds.Add(first.Id); markedRecipientIds.Add(second.Id); RefreshGrid();

            // The two marked contacts are turned off and then turned back on.
            ChangeSelectedListState(true);
            // The unmarked third entry must stay Ready, which shows that only the marked entries
            // were chosen.
            bool turnedOff = first.Status == Skipped && second.Status == Skipped && third.Status == Ready;
            ChangeSelectedListState(false);
            bool turnedBackOn = first.Status == Ready && second.Status == Ready && third.Status == Ready;

            return grid.MultiSelect && grid.Columns.Contains("pick") && turnedOff && turnedBackOn;
        }

        /// <summary>
        /// Replaces the live list with three entries and checks search by name, select-all on the
        /// filtered view, digit search, city sort in both directions and clearing marks. It leaves
        /// the sort combo on the city field, descending.
        /// </summary>
        internal bool SearchSortSelectAllSelfTest()
        {
            recipients.Clear();
            markedRecipientIds.Clear();
            recipients.Add(NewRecipient("Ана Здравкова", "+38970111111", "СКОПЈЕ"));
            recipients.Add(NewRecipient("Борис Илиев", "+38970222222", "БИТОЛА"));
            recipients.Add(NewRecipient("Весна Петрова", "+38970333333", "ШТИП"));
            RecalculateStatuses(); PopulateCityFilter(AllCities);

            searchFieldBox.SelectedItem = "Име и презиме";
            searchBox.Text = "Борис";
            RefreshGrid();
            bool searchWorks = grid.Rows.Count == 1 && Convert.ToString(grid.Rows[0].Cells["name"].Value).Contains("Борис");

            SelectAllVisible(this, EventArgs.Empty);
            // With the search showing only the second entry, select-all must mark exactly its id.
            bool selectAllWorks = markedRecipientIds.Count == 1 && markedRecipientIds.Contains(recipients[1].Id);

            searchBox.Clear();
            searchFieldBox.SelectedItem = "Телефон";
            // 0702 is turned into 389702, which matches only the second entry's +38970222222.
            searchBox.Text = "0702";
            RefreshGrid();
            bool phoneSearchWorks = grid.Rows.Count == 1 && Convert.ToString(grid.Rows[0].Cells["name"].Value).Contains("Борис");

            searchBox.Clear(); searchFieldBox.SelectedItem = "Сите полиња";
            sortFieldBox.SelectedItem = "Град"; sortDirectionBox.SelectedItem = "Растечки";
            RefreshGrid();
            // Ascending city order must place БИТОЛА first and ШТИП last under the current
            // culture's comparison.
            bool ascendingWorks = grid.Rows.Count == 3
                && Convert.ToString(grid.Rows[0].Cells["city"].Value) == "БИТОЛА"
                && Convert.ToString(grid.Rows[2].Cells["city"].Value) == "ШТИП";
            sortDirectionBox.SelectedItem = "Опаѓачки";
            RefreshGrid();
            bool descendingWorks = Convert.ToString(grid.Rows[0].Cells["city"].Value) == "ШТИП";

            // No filter is active at this point, so clearing the visible marks must empty the set.
            ClearVisibleSelection(this, EventArgs.Empty);
            bool clearSelectionWorks = markedRecipientIds.Count == 0;

            return searchWorks && selectAllWorks && phoneSearchWorks && ascendingWorks && descendingWorks && clearSelectionWorks;
        }

        /// <summary>
        /// Returns the recipient of the first row in the grid's selected-rows collection, or null
        /// when no row is selected or its id does not parse.
        /// </summary>
        SmsRecipient SelectedRecipient()
        {
            if (grid.SelectedRows.Count == 0) return null;
            object value = grid.SelectedRows[0].Cells["id"].Value;
            int id;
            if (value == null || !int.TryParse(value.ToString(), out id)) return null;
            return recipients.FirstOrDefault(item => item.Id == id);
        }

        /// <summary>
        /// Any change to the organiser, event, details or template re-renders every visible row.
        /// </summary>
        void TemplateChanged(object sender, EventArgs e)
        {
            RefreshGrid();
        }

        /// <summary>
        /// With no selection, the counter measures the trimmed raw template. Otherwise it measures
        /// the rendered message. A validation error is shown in the preview box, and the counter
        /// shows a fix-the-template notice.
        /// </summary>
        void ShowPreview()
        {
            SmsRecipient recipient = SelectedRecipient();
            if (recipient == null) { previewBox.Text = ""; UpdateMessageCounter(templateBox.Text.Trim(), "Шаблон"); return; }
            try
            {
                string message = Render(recipient);
                previewBox.Text = message;
                UpdateMessageCounter(message, recipient.FullName);
            }
            catch (Exception error)
            {
                previewBox.Text = error.Message;
                segmentLabel.Text = "Шаблонот треба да се поправи.";
            }
        }

        /// <summary>
        /// Shows the length in UTF-16 characters and the segment count, and switches to red once
        /// the message needs more than one segment.
        /// </summary>
        void UpdateMessageCounter(string text, string prefix)
        {
            string message = text ?? "";
            int segments = SegmentCount(message);
            segmentLabel.Text = prefix + ": " + message.Length + " знаци  ·  " + segments + " SMS  ·  дозволено во 1 SMS: 70 кирилични / 160 латинични / 80 проширени";
            segmentLabel.ForeColor = segments > 1 ? Color.FromArgb(166, 48, 75) : Purple;
        }

        /// <summary>
        /// Queries monthly usage and shows it, adding trial figures when the window is
        /// trial-limited. A missing key leaves the label unchanged, and any exception shows the
        /// fixed limits text. It runs without being awaited, so its result arrives later.
        /// </summary>
        async void RefreshMonthlyUsage()
        {
            try
            {
                Dictionary<string, object> result = await runEngine("sms-usage", null);
                object recipientsValue, segmentsValue;
                if (!result.TryGetValue("distinct_recipients", out recipientsValue)
                    || !result.TryGetValue("segments", out segmentsValue)) return;
                int recipientsCount = Convert.ToInt32(recipientsValue);
                int segmentsCount = Convert.ToInt32(segmentsValue);
                // N0 formats the counts with the current culture's group separator.
                string usageText = "Месечно: " + recipientsCount.ToString("N0") + "/1.000 различни броеви  ·  " + segmentsCount.ToString("N0") + "/5.000 SMS";
                if (trialLimited)
                {
                    TrialStatus trial = TrialManager.Current();
                    monthlyLimitLabel.Text = "Пробен период: " + trial.SmsSegments + "/" + TrialManager.SmsLimit + " SMS  ·  преостануваат " + trial.SmsRemaining + "  ·  " + usageText;
                }
                else monthlyLimitLabel.Text = usageText + "  ·  автоматско запирање на лимитот";
            }
            catch { monthlyLimitLabel.Text = "Месечен лимит: максимум 1.000 различни броеви и 5.000 SMS  ·  автоматско запирање"; }
        }

        /// <summary>
        /// Validates first, then replaces each placeholder. {име} cannot match inside {име_презиме}
        /// because the closing brace differs. It then strips spaces before line breaks, collapses
        /// three or more line breaks to one blank line and trims the ends.
        /// </summary>
        string Render(SmsRecipient recipient)
        {
            ValidateTemplate();
            string message = templateBox.Text;
            message = message.Replace("{име}", recipient.FirstName ?? "");
            message = message.Replace("{презиме}", recipient.LastName ?? "");
            message = message.Replace("{име_презиме}", recipient.FullName ?? "");
            message = message.Replace("{организатор}", organizerBox.Text.Trim());
            message = message.Replace("{настан}", eventBox.Text.Trim());
            message = message.Replace("{детали}", detailsBox.Text.Trim());
            message = message.Replace("{телефон}", recipient.Phone ?? "");
            message = message.Replace("{град}", recipient.City ?? "");
            // For example, "на настан.  \r\n" becomes "на настан.\r\n", and an empty {детали} line
            // between two texts leaves at most one blank line after the next replacement.
            message = Regex.Replace(message, "[ \\t]+\\r?\\n", "\r\n");
            message = Regex.Replace(message, "(\\r?\\n){3,}", "\r\n\r\n");
            return message.Trim();
        }

        /// <summary>
        /// Throws with a user-facing message when the organiser, event or template is empty, when a
        /// braced name is not one of the eight allowed fields, or when neither {име} nor
        /// {име_презиме} appears. Text with an unclosed brace is not matched and passes through as
        /// literal text.
        /// </summary>
        void ValidateTemplate()
        {
            if (organizerBox.Text.Trim() == "") throw new Exception("Внесете кој ја испраќа поканата.");
            if (eventBox.Text.Trim() == "") throw new Exception("Внесете го името на настанот.");
            if (templateBox.Text.Trim() == "") throw new Exception("Внесете текст на SMS пораката.");
            HashSet<string> allowed = new HashSet<string>(new string[] { "име", "презиме", "име_презиме", "организатор", "настан", "детали", "телефон", "град" });
            foreach (Match match in Regex.Matches(templateBox.Text, "\\{([^{}]+)\\}"))
            {
                if (!allowed.Contains(match.Groups[1].Value)) throw new Exception("Непознато поле во пораката: " + match.Value);
            }
            if (!templateBox.Text.Contains("{име}") && !templateBox.Text.Contains("{име_презиме}")) throw new Exception("Пораката мора да содржи {име} или {име_презиме}.");
        }

        /// <summary>
        /// Counts each character in the first set as one unit and each in the second set as two. Up
        /// to 160 units fit one segment, and longer texts use 153 units per segment. For example,
        /// 161 units gives (161 + 152) / 153 = 2, and 307 gives 3.
        /// </summary>
        static int SegmentCount(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            const string standard = "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";
            int units = 0;
            foreach (char ch in text)
            {
                if (standard.IndexOf(ch) >= 0) units += 1;
                else if ("^{}\\[~]|€".IndexOf(ch) >= 0) units += 2;
                else return text.Length <= 70 ? 1 : (text.Length + 66) / 67;
            }
            return units <= 160 ? 1 : (units + 152) / 153;
        }

        /// <summary>
        /// Keeps only the first number when several are separated by comma, semicolon or line
        /// break. For example, "070 123 456" gives +38970123456, "0038970123456" gives
        /// +38970123456, and "70123456" gives +38970123456. A result with fewer than 8 or more than
        /// 15 digits, such as "123", returns "".
        /// </summary>
        static string NormalizePhone(string raw)
        {
            string value = (raw ?? "").Trim();
            string[] parts = Regex.Split(value, "[,;\\r\\n]");
            value = parts.Length == 0 ? "" : parts[0].Trim();
            bool plus = value.StartsWith("+");
            string digits = Regex.Replace(value, "\\D", "");
            if (digits == "") return "";
            if (digits.StartsWith("00")) { digits = digits.Substring(2); plus = true; }
            string normalized;
            if (plus || digits.StartsWith("389")) normalized = "+" + digits;
            else if (digits.StartsWith("0")) normalized = "+389" + digits.Substring(1);
            else if (digits.Length == 8 && digits.StartsWith("7")) normalized = "+389" + digits;
            else normalized = "+" + digits;
            int totalDigits = Regex.Replace(normalized, "\\D", "").Length;
            return totalDigits >= 8 && totalDigits <= 15 ? normalized : "";
        }

        /// <summary>
        /// Runs the "sms-check" command. phoneConnected becomes true only when it succeeds and
        /// false when it throws, and both send paths require it.
        /// </summary>
        async void ConnectPhone(object sender, EventArgs e)
        {
            try
            {
                SetBusy(true, "Се проверува USB врската со телефонот...");
                await runEngine("sms-check", null);
                phoneConnected = true;
                statusLabel.Text = "Телефонот е поврзан преку USB. Не е испратена тест-порака.";
                MessageBox.Show(this, "GalsaNix SMS е успешно поврзан преку USB.\r\n\r\nНе е испратена ниту една SMS порака.", "Телефонот е поврзан", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception error) { phoneConnected = false; ShowError(error); }
            finally { SetBusy(false, null); }
        }

        /// <summary>
        /// Sends to one selected recipient whose status is Ready or Failed. Rendering is checked
        /// before the phone connection and before the confirmation, which shows the exact text and
        /// its segment count.
        /// </summary>
        async void SendSelected(object sender, EventArgs e)
        {
            SmsRecipient recipient = SelectedRecipient();
            if (recipient == null) { MessageBox.Show(this, "Изберете примач од табелата.", "SMS", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (recipient.Status != Ready && recipient.Status != Failed) { MessageBox.Show(this, "Избраниот запис не е подготвен: " + recipient.Status, "SMS", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            string message; try { message = Render(recipient); } catch (Exception error) { ShowError(error); return; }
            if (!phoneConnected) { MessageBox.Show(this, "Прво притиснете „1. Поврзи телефон“.", "Телефон", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            DialogResult result = MessageBox.Show(this, "До: " + recipient.FullName + "\r\nБрој: " + recipient.Phone + "\r\nSMS сегменти: " + SegmentCount(message) + "\r\n\r\n" + message + "\r\n\r\nПораката ќе се испрати веднаш од вашиот мобилен број. Да продолжам?", "Испрати една SMS покана", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result != DialogResult.Yes) return;
            await SendItems(new List<SmsRecipient> { recipient }, (int)delayBox.Value);
        }

        /// <summary>
        /// Sends every Ready or Failed recipient in the selected city. Search text and marks do not
        /// narrow this set. Each message is rendered first to total the segments for the
        /// confirmation, and a template error stops the send there.
        /// </summary>
        async void SendBatch(object sender, EventArgs e)
        {
            if (!phoneConnected) { MessageBox.Show(this, "Прво притиснете „1. Поврзи телефон“.", "Телефон", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (!consentBox.Checked) { MessageBox.Show(this, "Означете ја потврдата за дозволена комуникација.", "Потврда", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            List<SmsRecipient> items = recipients.Where(MatchesCity).Where(item => item.Status == Ready || item.Status == Failed).ToList();
            if (items.Count == 0) { MessageBox.Show(this, "Нема подготвени неиспратени покани.", "SMS", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            int segments = 0;
            try { foreach (SmsRecipient item in items) segments += SegmentCount(Render(item)); }
            catch (Exception error) { ShowError(error); return; }
            DialogResult result = MessageBox.Show(this, "Град: " + SelectedCity() + "\r\nПодготвени покани: " + items.Count + "\r\nПроценети SMS сегменти: " + segments + "\r\nПауза: " + delayBox.Value + " секунди\r\n\r\nНевалидните, дуплираните, меѓународните и исклучените записи нема да се испратат.\r\n\r\nДали сте сигурни?", "Конечно SMS испраќање", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result != DialogResult.Yes) return;
            await SendItems(items, (int)delayBox.Value);
        }

        /// <summary>
        /// Renders every message and checks the trial allowance. It writes the batch to a uniquely
        /// named temporary JSON file, runs "sms-send-file" with the clamped delay and copies each
        /// reported status back onto its recipient. The temporary file is removed and the fields
        /// unlocked whatever the outcome.
        /// </summary>
        async Task SendItems(List<SmsRecipient> items, int delay)
        {
            string temporary = Path.Combine(Path.GetTempPath(), "GalsavioDesign_SMS_" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                int estimatedSegments = 0;
                // A render error here throws before anything is written, and the catch below
                // reports it.
                foreach (SmsRecipient item in items) estimatedSegments += SegmentCount(Render(item));
                if (trialLimited)
                {
                    TrialStatus trialBeforeSend = TrialManager.Current();
                    if (!trialBeforeSend.Valid) { MessageBox.Show(this, trialBeforeSend.Reason, "Пробен период", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                    if (estimatedSegments > trialBeforeSend.SmsRemaining)
                    {
                        MessageBox.Show(this, "Ова испраќање бара " + estimatedSegments + " SMS-сегменти, а во пробниот период преостануваат " + trialBeforeSend.SmsRemaining + ". Намалете го бројот на избрани примачи или внесете купена лиценца.", "Пробен лимит", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }
                List<Dictionary<string, object>> payload = new List<Dictionary<string, object>>();
                foreach (SmsRecipient item in items)
                {
                    // Each message is rendered at this point, so the text sent is the one the user
                    // confirmed, given that the fields lock before sending starts.
                    payload.Add(new Dictionary<string, object>() { { "id", item.Id }, { "source_row", item.SourceRow }, { "full_name", item.FullName }, { "phone", item.Phone }, { "city", item.City }, { "message", Render(item) } });
                }
                // The log sits next to the workbook when the path points to an existing file, and
                // otherwise in the user's Personal folder.
                string log = File.Exists(excelBox.Text) ? Path.Combine(Path.GetDirectoryName(excelBox.Text), Path.GetFileNameWithoutExtension(excelBox.Text) + "_SMS_evidencija.csv") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GalsaNix_SMS_evidencija.csv");
                Dictionary<string, object> json = new Dictionary<string, object>();
                json.Add("items", payload);
                json.Add("log_path", log);
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(temporary, serializer.Serialize(json), new UTF8Encoding(false));
                stopRequested = false;
                SetBusy(true, "Автоматското SMS испраќање е во тек. Не го откачувајте USB кабелот...");
                // The message fields stay read-only until the send ends, so the statuses and the
                // usage below render the same text that was sent.
                organizerBox.ReadOnly = eventBox.ReadOnly = detailsBox.ReadOnly = templateBox.ReadOnly = true;
                // The delay is clamped again to 5–60 seconds, whatever the caller passed.
                Dictionary<string, object> result = await runEngine("sms-send-file " + Quote(temporary) + " --delay " + Math.Max(5, Math.Min(60, delay)), null);
                ArrayList results = result["results"] as ArrayList;
                int sent = 0, failed = 0, delivered = 0;
                if (results != null)
                {
                    foreach (object value in results)
                    {
                        Dictionary<string, object> map = value as Dictionary<string, object>;
                        if (map == null) continue;
                        // Results are matched to recipients by id, and unknown ids are ignored.
                        // Any status other than Sent counts as failed, and its error text is
                        // stored.
                        int id = Convert.ToInt32(map["id"]);
                        SmsRecipient recipient = recipients.FirstOrDefault(item => item.Id == id);
                        if (recipient == null) continue;
                        recipient.Status = map["status"].ToString();
                        recipient.Error = map.ContainsKey("error") && map["error"] != null ? map["error"].ToString() : "";
                        // Delivered segments are recounted from Render, which gives the sent text
                        // because the fields are still read-only.
                        if (recipient.Status == Sent) { sent++; delivered += SegmentCount(Render(recipient)); } else failed++;
                    }
                }
                if (trialLimited) TrialManager.AddSmsSegments(delivered);
                RefreshGrid(); RefreshMonthlyUsage(); statusLabel.Text = "SMS испраќањето заврши. Испратени " + sent + ", грешки " + failed + ". Евиденција: " + log;
                MessageBox.Show(this, "Испраќањето е завршено.\r\nИспратени: " + sent + "\r\nГрешки: " + failed + "\r\n\r\nЕвиденција: " + log, "SMS испраќање", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception error) { if (stopRequested) statusLabel.Text = "Испраќањето е прекинато по барање."; else ShowError(error); }
            finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch { } organizerBox.ReadOnly = eventBox.ReadOnly = detailsBox.ReadOnly = templateBox.ReadOnly = false; SetBusy(false, null); }
        }

        /// <summary>
        /// Only acts while busy. It sets stopRequested before calling stopEngine, so the awaiting
        /// send treats the resulting exception as a cancellation.
        /// </summary>
        void StopSending(object sender, EventArgs e)
        {
            if (!busy) { statusLabel.Text = "Нема активно SMS испраќање за запирање."; return; }
            stopRequested = true;
            stopEngine();
            statusLabel.Text = "Се запира испраќањето...";
        }

        /// <summary>
        /// Turns the send, filter, search, sort and list-change controls off while busy. The stop
        /// button stays enabled in both states, and StopSending checks busy itself. A null text
        /// leaves the status line unchanged.
        /// </summary>
        void SetBusy(bool value, string text)
        {
            busy = value;
            connectButton.Enabled = !value; selectedButton.Enabled = !value; batchButton.Enabled = !value;
            cityFilterBox.Enabled = !value; excludeSelectedButton.Enabled = !value; includeSelectedButton.Enabled = !value;
            searchBox.Enabled = !value; searchFieldBox.Enabled = !value; sortFieldBox.Enabled = !value; sortDirectionBox.Enabled = !value;
            clearSearchButton.Enabled = !value; selectAllVisibleButton.Enabled = !value; clearVisibleSelectionButton.Enabled = !value;
            stopButton.Enabled = true;
            if (text != null) statusLabel.Text = text;
        }

        /// <summary>
        /// Shows the exception message to the user and sets a generic failure line in the status
        /// bar.
        /// </summary>
        void ShowError(Exception error)
        {
            statusLabel.Text = "Постапката не успеа.";
            MessageBox.Show(this, error.Message, "SMS грешка", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// While an engine command runs, closing asks for confirmation. Answering no cancels the
        /// close, and yes sets stopRequested and stops the engine before the form closes.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (busy)
            {
                DialogResult result = MessageBox.Show(this, "Во тек е поврзување или испраќање. Да го прекинам?", "Затворање", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (result != DialogResult.Yes) { e.Cancel = true; return; }
                stopRequested = true;
                stopEngine();
            }
            base.OnFormClosing(e);
        }
    }
}
