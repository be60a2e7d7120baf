/*
 * Shows a fixed-size window listing key/value pairs in a two-column table. The pairs come either
 * from a caller-supplied list or from a NetworkInterface's addresses, DNS, gateways, DHCP and
 * adapter facts. Each constructor fills _items, builds the base layout, creates one row per item
 * and then sizes the window from the item counts. The interface constructor also inserts a yellow
 * warning strip when the network category is Public. Clicking a value copies it, and "Copy all"
 * copies every pair as "Key: Value" lines.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.Linq;

namespace SolteRia
{
    public class InterfaceDetailsForm : Form
    {
        /// <summary>
        /// Rows to show, in display and copy order; BuildRows, AdjustHeightToContent and CopyAll
        /// all read it.
        /// </summary>
        private readonly IList<KeyValuePair<string, string>> _items;
        private TableLayoutPanel _table;
        private Button _btnCopyAll;
        private Button _btnClose;
        private Panel _bottomPanel;
        /// <summary>
        /// Stays 0 unless the Public warning panel was added; AdjustHeightToContent adds it to the
        /// content height.
        /// </summary>
        private int _warningPanelHeight;

        /// <summary>
        /// These heights feed both the row styles in BuildRows and the estimate in
        /// AdjustHeightToContent, so the window size follows any change here.
        /// </summary>
        private const int ROW_HEIGHT = 24;
        private const int HEADER_ROW_HEIGHT = 28;

        // Konstruktor: přímo předané položky
        public InterfaceDetailsForm(string interfaceName, IEnumerable<KeyValuePair<string, string>> items)
        {
            // A null list is treated as empty, and ToList makes a new list so later changes to the
            // caller's collection do not reach the form.
            if (items == null) items = Enumerable.Empty<KeyValuePair<string, string>>();
            _items = items.ToList();

            InitializeBaseUi(interfaceName);
            BuildRows();
            AdjustHeightToContent();
        }

        // Konstruktor s NetworkInterface, plní se detailní položky rozhraní
        public InterfaceDetailsForm(NetworkInterface ni)
        {
            if (ni == null) throw new ArgumentNullException("ni");

            _items = BuildItemsFromNetworkInterface(ni);

            // InitializeBaseUi must run before the warning is added, because the warning code
            // reorders _table, which has to be in Controls already.
            InitializeBaseUi(ni.Name);
            AddPublicNetworkWarningIfNeeded(ni);
            BuildRows();
            AdjustHeightToContent();
        }

        // Warning panel pro Public síť
        private void AddPublicNetworkWarningIfNeeded(NetworkInterface ni)
        {
            NetworkCategory category = NetworkCategoryHelper.GetCategory(ni);
            if (category != NetworkCategory.Public)
                return;

            var warningPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 64,
                Padding = new Padding(10, 8, 10, 8),
                BackColor = Color.FromArgb(255, 244, 206)
            };
            _warningPanelHeight = warningPanel.Height;

            var lbl = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                Text = "⚠ This network is set as 'Public' in Windows. The firewall may block device discovery and identification (ping/HTTP/Telnet), even though the device is reachable.\nFix: change the network location to 'Private' in Windows network settings.",
                ForeColor = Color.FromArgb(120, 84, 0),
                Font = new Font(SystemFonts.DefaultFont, FontStyle.Regular)
            };

            warningPanel.Controls.Add(lbl);
            this.Controls.Add(warningPanel);
            // WinForms docks controls in reverse z-order, so moving the Fill-docked table to index
            // 0 makes it lay out last. It then takes only the space left by the top warning and
            // the bottom button panel.
            this.Controls.SetChildIndex(_table, 0);
        }

        private void InitializeBaseUi(string interfaceName)
        {
            this.Text = "Network Interface Details - " + interfaceName;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            MinimizeBox = false;
            MaximizeBox = false;
            Width = 560;
            Height = 560;
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            _table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                ColumnCount = 2,
                RowCount = 0,
                Padding = new Padding(10)
            };
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35)); // label
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65)); // value

            _bottomPanel = new Panel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(10) };

            _btnClose = new Button { Text = "Close", AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            _btnClose.Click += (s, e) => Close();

            _btnCopyAll = new Button { Text = "Copy all", AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            _btnCopyAll.Click += (s, e) => CopyAll();

            _bottomPanel.Controls.Add(_btnClose);
            _bottomPanel.Controls.Add(_btnCopyAll);

            // The buttons are placed by hand rather than docked, so they are moved to the right
            // edge now and again whenever the panel resizes.
            _bottomPanel.Resize += (s, e) => PositionBottomButtons();
            PositionBottomButtons();

            this.Controls.Add(_table);
            this.Controls.Add(_bottomPanel);
        }

        private void PositionBottomButtons()
        {
            if (_bottomPanel == null || _btnClose == null || _btnCopyAll == null) return;
            int margin = 12;
            int space = 8;

            _btnClose.Top = 10;
            _btnCopyAll.Top = 10;

            // Close sits 12 pixels from the panel's right edge and Copy all sits 8 pixels to its
            // left; the AutoSize buttons take their widths from their text.
            _btnClose.Left = _bottomPanel.Width - _btnClose.Width - margin;
            _btnCopyAll.Left = _btnClose.Left - space - _btnCopyAll.Width;
        }

        private static List<KeyValuePair<string, string>> BuildItemsFromNetworkInterface(NetworkInterface ni)
        {
            var list = new List<KeyValuePair<string, string>>();

            void AddItem(string key, string value)
            {
                list.Add(new KeyValuePair<string, string>(key, value ?? string.Empty));
            }

            // The empty-valued "IP Configuration" and "Interface" entries added below become
            // section headers, picked out later by IsHeaderKey.
            var ipProps = ni.GetIPProperties();

            // Sekce IP konfigurace
            AddItem("IP Configuration", string.Empty);

            // IPv4 adresy a masky
            foreach (UnicastIPAddressInformation uAddr in ipProps.UnicastAddresses
                .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
            {
                AddItem("IPv4 Address", uAddr.Address.ToString());
                try
                {
                    int cidr = GetCidrFromMask(uAddr.IPv4Mask);
                    AddItem("IPv4 Mask", string.Format("{0} /{1}", uAddr.IPv4Mask, cidr));
                }
                catch
                {
                    AddItem("IPv4 Mask", uAddr.IPv4Mask?.ToString());
                }
            }

            // IPv6 adresy
            foreach (UnicastIPAddressInformation uAddr in ipProps.UnicastAddresses
                .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6))
            {
                AddItem("IPv6 Address", uAddr.Address.ToString());
            }

            // DNS
            foreach (IPAddress dns in ipProps.DnsAddresses)
                AddItem("DNS Server", dns.ToString());

            // Gateways
            foreach (GatewayIPAddressInformation gw in ipProps.GatewayAddresses)
            {
                if (gw?.Address != null)
                    AddItem("Default Gateway", gw.Address.ToString());
            }

            // DHCP
            try
            {
                // GetIPv4Properties can throw for adapters without IPv4 support. The catch turns
                // that into one "DHCP Info" row with the exception message instead of stopping the
                // list.
                IPv4InterfaceProperties ipv4 = ipProps.GetIPv4Properties();
                if (ipv4 != null)
                {
                    AddItem("DHCP Enabled", ipv4.IsDhcpEnabled.ToString());
                    if (ipv4.IsDhcpEnabled)
                    {
                        foreach (IPAddress dhcp in ipProps.DhcpServerAddresses)
                            AddItem("DHCP Server", dhcp.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                AddItem("DHCP Info", "Unavailable: " + ex.Message);
            }

            // Extended interface info
            AddItem("Interface", string.Empty);
            AddItem("Interface Name", ni.Name);
            AddItem("Description", ni.Description);
            AddItem("Type", ni.NetworkInterfaceType.ToString());
            AddItem("Status", ni.OperationalStatus.ToString());
            AddItem("Network Category", NetworkCategoryHelper.GetCategory(ni).ToString());
            // Speed is in bits per second and uses integer division, so 1,000,000,000 shows as
            // "1000 Mbps" and anything under 1,000,000 as "0 Mbps"; zero or negative becomes
            // "Unknown".
            string speed = ni.Speed > 0 ? string.Format("{0} Mbps", ni.Speed / 1000000) : "Unknown";
            AddItem("Speed", speed);
            AddItem("Supports Multicast", ni.SupportsMulticast.ToString());

            // MAC address
            var mac = ni.GetPhysicalAddress();
            // An empty physical address adds no row; otherwise BitConverter prints the octets as
            // hyphen-separated two-digit hex pairs.
            if (mac != null && mac.GetAddressBytes().Length > 0)
                AddItem("MAC Address", BitConverter.ToString(mac.GetAddressBytes()));

            return list;
        }
        private static int GetCidrFromMask(IPAddress mask)
        {
            if (mask == null) return 0;
            byte[] bytes = mask.GetAddressBytes();
            int bits = 0;
            foreach (byte b in bytes)
            {
                for (int i = 7; i >= 0; i--)
                {
                    if ((b & (1 << i)) != 0) bits++;
                    else return bits;
                }
            }
            return bits;
        }

        /// <summary>
        /// Header rows are decided by key alone, ignoring case, so a data item whose key is one of
        /// these names is drawn as a header and its value is not shown.
        /// </summary>
        private static bool IsHeaderKey(string key)
        {
            return string.Equals(key, "Interface", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "IP Configuration", StringComparison.OrdinalIgnoreCase);
        }

        private void BuildRows()
        {
            // Rebuilds the whole table from _items with layout suspended. RowCount is raised
            // before each Add so the new control lands in the newly added last row.
            _table.SuspendLayout();
            _table.Controls.Clear();
            _table.RowStyles.Clear();
            _table.RowCount = 0;

            foreach (var kv in _items)
            {
                if (IsHeaderKey(kv.Key))
                {
                    // A header spans both columns and gets an 8-pixel gap above it, except when it
                    // is in the very first row.
                    var header = new Label
                    {
                        Text = kv.Key,
                        AutoSize = false,
                        Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleLeft,
                        Font = new Font(SystemFonts.DefaultFont.FontFamily, SystemFonts.DefaultFont.Size + 1, FontStyle.Bold),
                        ForeColor = Color.FromArgb(34, 78, 138),
                        Margin = new Padding(0, _table.RowCount == 0 ? 0 : 8, 0, 4)
                    };

                    _table.RowCount++;
                    _table.RowStyles.Add(new RowStyle(SizeType.Absolute, HEADER_ROW_HEIGHT));
                    _table.Controls.Add(header, 0, _table.RowCount - 1);
                    _table.SetColumnSpan(header, 2);
                }
                else
                {
                    var lblKey = new Label
                    {
                        Text = kv.Key ?? string.Empty,
                        AutoSize = false,
                        Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleLeft,
                        Font = new Font(SystemFonts.DefaultFont, FontStyle.Regular),
                        Margin = new Padding(10, 2, 6, 2)
                    };

                    // Tag holds the full value, so a click copies the whole text even when
                    // AutoEllipsis shortens what is shown.
                    var lnkValue = new LinkLabel
                    {
                        Text = kv.Value ?? string.Empty,
                        AutoEllipsis = true,
                        Dock = DockStyle.Fill,
                        LinkBehavior = LinkBehavior.NeverUnderline,
                        ActiveLinkColor = Color.RoyalBlue,
                        LinkColor = Color.RoyalBlue,
                        VisitedLinkColor = Color.RoyalBlue,
                        Tag = kv.Value ?? string.Empty,
                        AutoSize = false,
                        TextAlign = ContentAlignment.MiddleLeft,
                        Margin = new Padding(0, 2, 0, 2)
                    };

                    var tt = new ToolTip();
                    tt.SetToolTip(lnkValue, "Click to copy value to clipboard");
                    // Each value row gets its own ToolTip, and the form's Disposed event disposes
                    // it.
                    Disposed += (s, e) => tt.Dispose();
                    lnkValue.Click += (s, e) =>
                    {
                        // Clipboard errors are swallowed, including the exception SetText raises
                        // for an empty string, so clicking an empty value copies nothing.
                        try { Clipboard.SetText((s as LinkLabel)?.Tag as string ?? string.Empty); } catch { }
                    };

                    _table.RowCount++;
                    _table.RowStyles.Add(new RowStyle(SizeType.Absolute, ROW_HEIGHT));
                    _table.Controls.Add(lblKey, 0, _table.RowCount - 1);
                    _table.Controls.Add(lnkValue, 1, _table.RowCount - 1);
                }
            }

            _table.ResumeLayout();
        }

        private void AdjustHeightToContent()
        {
            try
            {
                // Height is estimated from item counts, not measured controls. For example, 2
                // headers and 10 data rows give 56 + 240 + 20 padding + 48 bottom panel = 364,
                // plus the warning height if there is one.
                int headerRows = _items.Count(kv => IsHeaderKey(kv.Key));
                int dataRows = _items.Count - headerRows;
                int contentHeight = headerRows * HEADER_ROW_HEIGHT + dataRows * ROW_HEIGHT
                                    + _table.Padding.Vertical + _bottomPanel.Height + _warningPanelHeight;
                // The gap between outer and client height adds the title bar and borders, and 6
                // more pixels are added on top.
                int borderHeight = this.Height - this.ClientSize.Height;
                int desired = contentHeight + borderHeight + 6;
                Rectangle workingArea = Screen.FromControl(this).WorkingArea;
                // The result is clamped to at most the working area minus 60 and at least 240; the
                // minimum is applied last, so it wins on a very short screen. Rows beyond that
                // height scroll because the table has AutoScroll. Any exception leaves the
                // 560-pixel height from InitializeBaseUi.
                int max = workingArea.Height - 60;
                int min = 240;
                if (desired > max) desired = max;
                if (desired < min) desired = min;
                this.Height = desired;
            }
            catch { }
        }

        private void CopyAll()
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                foreach (var kv in _items)
                {
                    // Header items give lines such as "Interface: " with nothing after the colon.
                    sb.AppendLine(kv.Key + ": " + kv.Value);
                }
                // With no items the text is empty and SetText throws, which the catch absorbs, as
                // it does any other clipboard failure.
                Clipboard.SetText(sb.ToString());
            }
            catch { }
        }
    }
}
