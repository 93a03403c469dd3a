/*
 * Shows one question node of a chart procedure and moves to the next node based on the user's yes
 * or no answer. StartScreen must run first, because it stores the chart, the node id and the
 * question record that the button handlers read. Each answer button scans the node's decision
 * records for one whose lowercased text equals a string resource. It then hands that record's
 * target node back to the chart, passing "QUESTION" and the current node id as the origin. The
 * picture button opens a browser window on a path built from a master setting plus the question's
 * graphic.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Diagnostic_Tool.Screens;
using Diagnostic_Tool.Procedures;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Question_Node_Screen.xaml
    /// </summary>
    public partial class Question_Node_Screen : Base_Screen
    {
        private ChartProcedure _chrt;

        private int _nodeid;

        private QuestionRecord _qr;

        public Question_Node_Screen()
        {
            this.InitializeComponent();
        }

        public void StartScreen(ChartProcedure chrt, int nodeid, string lastnodetype, int lastnodeid)
        {
            App.Log.Debug(Strings.q_node_11);
            // Going back from this screen returns to the menu, not to the previous node.
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Menu_Screen;
            this._chrt = chrt;
            this.VehicleTitle.Description = App.Instance.Vehicle.Description;
            this.txtChartName.Content = this._chrt.Chartname;
            this._nodeid = nodeid;
            // When no record is found, the question text and picture button keep whatever state
            // they already had.
            this._qr = this._chrt.getQuestionRecordForNodeID(nodeid);

            if (this._qr != null)
            {
                this.txtQuestion.Text = this._qr.QText;
                // The early return leaves the button visible, while an empty graphic hides it.
                if (this._qr.Graphic.Length > 0)
                {
                    this.btnPicture.Visibility = Visibility.Visible;
                    return;
                }
                this.btnPicture.Visibility = Visibility.Hidden;
            }
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            foreach (DecisionRecord dr in this._chrt.getDecisionRecordsForNodeID(this._nodeid))
            {
                // The first matching decision wins and any later duplicates are ignored. The match
                // ignores case only if the resource string is itself lowercase.
                if (dr.Text.ToLower().Equals(Strings.q_node_12))
                {
                    this._chrt.StartScreenWithNodeID(dr.Node, "QUESTION", this._nodeid);
                    return;
                }
            }
            MessageBox.Show("Unable to find YES result for this Question");
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            foreach (DecisionRecord dr in this._chrt.getDecisionRecordsForNodeID(this._nodeid))
            {
                if (dr.Text.ToLower().Equals(Strings.q_node_13))
                {
                    this._chrt.StartScreenWithNodeID(dr.Node, "QUESTION", this._nodeid);
                    return;
                }
            }
            MessageBox.Show("Unable to find NO result for this Question");
        }

        private void btnPicture_Click(object sender, RoutedEventArgs e)
        {
            GD_BrowserWindow gd_browserWindow = new GD_BrowserWindow();
            Dictionary<string, string> values = SettingsStore.GetMasterSettings();
            // The setting and the graphic are joined directly, so the setting must already end
            // with any separator the path needs.
            gd_browserWindow.SetContent(values[Strings.q_node_14] + this._qr.Graphic);
            gd_browserWindow.Show();
            gd_browserWindow.Focus();
        }
    }
}
