/*
 * Builds the window in code: a two-column table of labelled inputs, buttons and output areas,
 * backed by one VPNData made with this form. The buttons pass the current field values to VPNData
 * and show any exception it throws in a message box. VPNData's PropertyChanged then updates the
 * status, SmartDNS error and log views, chosen by property name. The IPv6 checkbox acts as soon as
 * it changes instead of waiting for Connect.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using calmeVik.Models;

namespace valdeLor
{
    /// <summary>
    /// The main window: what to connect to and how, Connect and Disconnect, and what VPNData
    /// reports.
    /// </summary>
    public class MainForm : Form
    {
        private VPNData data;
        /// <summary>
        /// DropDownList lets the user pick only one of the added labels, so SelectedItem is always
        /// one of the Protocol strings.
        /// </summary>
        private ComboBox protocol = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
        private TextBox server = new TextBox { Width = 300 };
        private TextBox userName = new TextBox { Width = 300 };
        private TextBox password = new TextBox { Width = 300, UseSystemPasswordChar = true };
        private CheckBox forceSecureDNS = new CheckBox { Text = "Force secure DNS", AutoSize = true };
        private CheckBox forceSecureDNSUsingFirewall = new CheckBox { Text = "Force secure DNS using firewall", AutoSize = true };
        private CheckBox disableIPv6Traffic = new CheckBox { Text = "Disable IPv6 traffic", AutoSize = true };
        private CheckBox connectionLogs = new CheckBox { Text = "Connection logs", AutoSize = true };
        /// <summary>
        /// Limits the value to 0 through 11; it is cast to int when Connect is clicked.
        /// </summary>
        private NumericUpDown logLevel = new NumericUpDown { Minimum = 0, Maximum = 11 };
        private Label status = new Label { AutoSize = true };
        private Label smartDNSError = new Label { AutoSize = true, ForeColor = Color.Red };
        private TextBox log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Width = 420, Height = 200 };

        public MainForm()
        {
            Text = "valdeLor";
            ClientSize = new Size(580, 600);

            // One label per enum value, in enum order. Setting index 0 afterwards needs at least
            // one value, or it throws.
            foreach (Protocol.ProtocolValues value in Enum.GetValues(typeof(Protocol.ProtocolValues)))
                protocol.Items.Add(Protocol.GetStringValue(value));
            protocol.SelectedIndex = 0;

            Button connect = new Button { Text = "Connect" };
            Button disconnect = new Button { Text = "Disconnect" };
            connect.Click += Connect_Click;
            disconnect.Click += Disconnect_Click;
            // data is assigned only at the end of the constructor, so this handler relies on
            // Checked not changing before then.
            disableIPv6Traffic.CheckedChanged += (sender, e) => data.DisableIPv6TrafficManage(disableIPv6Traffic.Checked);
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true };
            buttons.Controls.AddRange(new Control[] { connect, disconnect });

            // With two columns, each AddRow call fills one row: the label on the left and the
            // control on the right.
            TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
            AddRow(table, "Protocol", protocol);
            AddRow(table, "Server", server);
            AddRow(table, "User name", userName);
            AddRow(table, "Password", password);
            AddRow(table, "", forceSecureDNS);
            AddRow(table, "", forceSecureDNSUsingFirewall);
            AddRow(table, "", disableIPv6Traffic);
            AddRow(table, "", connectionLogs);
            AddRow(table, "OpenVPN log level", logLevel);
            AddRow(table, "", buttons);
            AddRow(table, "Status", status);
            AddRow(table, "SmartDNS error", smartDNSError);
            AddRow(table, "Log", log);
            Controls.Add(table);

            // The initial status is read by hand after subscribing, because no change event is
            // raised for the starting value.
            data = new VPNData(this);
            data.PropertyChanged += Data_PropertyChanged;
            status.Text = data.ConnectionStatus;
        }

        private static void AddRow(TableLayoutPanel table, string label, Control control)
        {
            // An empty label still takes the left cell, which keeps every control in the second
            // column.
            table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            table.Controls.Add(control);
        }

        private void Connect_Click(object sender, EventArgs e)
        {
            try
            {
                // The selected label is passed as a string, and the password goes as plain text.
                // The log level is truncated to int.
                data.VPNConnectionConnect((string)protocol.SelectedItem, forceSecureDNS.Checked, forceSecureDNSUsingFirewall.Checked, disableIPv6Traffic.Checked,
                    server.Text, userName.Text, password.Text, (int)logLevel.Value, false, connectionLogs.Checked);
            }
            catch (Exception ex)
            {
                // Only exceptions thrown during the call itself are caught here; later changes
                // arrive through Data_PropertyChanged.
                MessageBox.Show(this, ex.Message, Text);
            }
        }

        private void Disconnect_Click(object sender, EventArgs e)
        {
            try
            {
                data.VPNConnectionDisconnect();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text);
            }
        }

        private void Data_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The names are literals that must match what VPNData raises; any other property name
            // is ignored.
            switch (e.PropertyName)
            {
                case "ConnectionStatus":
                    status.Text = data.ConnectionStatus;
                    break;
                case "TxtLog":
                    // The whole text is replaced, then the caret moves to the end and scrolls
                    // there so the newest line is visible.
                    log.Text = data.TxtLog;
                    log.SelectionStart = log.TextLength;
                    log.ScrollToCaret();
                    break;
                case "SmartDNSError":
                    smartDNSError.Text = data.SmartDNSError;
                    break;
            }
        }
    }
}
