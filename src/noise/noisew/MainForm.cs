/*
 * Provides a window where a netlist typed in the left box is parsed line by line into a NoiseWin
 * engine, calculated in one of three modes, and shown as an image plus text output. Each button
 * press calls init_net and then re-reads the whole netlist. Moving the mouse over the picture asks
 * the engine for a readout at the pointer in the last chosen mode.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

class MainForm : Form {
    private NoiseWin win;
    private TextBox netBox, outBox;
    private PictureBox picture;
    private CheckBox infoBox;
    private Label errorLabel, valueLabel;
    /// <summary>
    /// Stays -1 until a button is first pressed, so toggling Info redraws only after a mode exists.
    /// </summary>
    private int mode;

    public MainForm() {
        Text = "noisew";
        ClientSize = new Size(765, 508);
        win = new NoiseWin(500, 300);
        mode = -1;

        netBox = new TextBox();
        netBox.Multiline = true;
        netBox.ScrollBars = ScrollBars.Vertical;
        netBox.SetBounds(8, 8, 240, 300);
        Controls.Add(netBox);

        string[] names = { "Impedance", "Current", "Time" };
        for (int i = 0; i < 3; i++) {
            // Copy of i so each lambda keeps its own value 0, 1 or 2; the shared loop variable
            // would read 3 in every click.
            int m = i;
            var button = new Button();
            button.Text = names[i];
            button.SetBounds(8 + i * 80, 316, 75, 24);
            button.Click += (s, e) => show(m);
            Controls.Add(button);
        }

        infoBox = new CheckBox();
        infoBox.Text = "Info";
        infoBox.SetBounds(8, 346, 80, 24);
        infoBox.CheckedChanged += (s, e) => {
            win.info_on = infoBox.Checked ? 1 : 0;
            if (mode >= 0) show(mode);
        };
        Controls.Add(infoBox);

        errorLabel = new Label();
        errorLabel.ForeColor = Color.Red;
        errorLabel.SetBounds(8, 376, 240, 124);
        Controls.Add(errorLabel);

        picture = new PictureBox();
        picture.SetBounds(256, 8, 501, 301);
        picture.MouseMove += (s, e) => valueLabel.Text = win.value(mode, e.X, e.Y);
        Controls.Add(picture);

        valueLabel = new Label();
        valueLabel.SetBounds(256, 316, 501, 20);
        Controls.Add(valueLabel);

        outBox = new TextBox();
        outBox.Multiline = true;
        outBox.ReadOnly = true;
        outBox.WordWrap = false;
        outBox.ScrollBars = ScrollBars.Both;
        outBox.SetBounds(256, 340, 501, 160);
        Controls.Add(outBox);
    }

    private void show(int m) {
        string err = "";
        string[] lines = netBox.Lines;

        win.init_net();
        for (int i = 0; i < lines.Length; i++) {
            if (win.read_net(lines[i]) == 0) err += "error in line " + (i + 1) + "\r\n";
        }
        mode = m;
        win.calculate(mode);
        // Time (mode 2) uses img_time; Impedance and Current share img_freq.
        picture.Image = mode == 2 ? win.img_time : win.img_freq;
        picture.Invalidate();
        outBox.Text = win.outnet;
        errorLabel.Text = err;
    }

    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static void Main() {
        Application.Run(new MainForm());
    }
}
