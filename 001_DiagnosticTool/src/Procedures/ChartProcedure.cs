using System.Collections.Generic;
using System.Linq;

namespace Diagnostic_Tool.Procedures
{
    /// <summary>
    /// A question of a decision chart: its text and picture.
    /// </summary>
    public class QuestionRecord
    {
        public int Node { get; set; }
        public string Type { get; set; } = "QUESTION";
        public string QText { get; set; } = "";
        public string Graphic { get; set; } = "";
    }

    /// <summary>
    /// One answer of a chart node and the node it leads to.
    /// </summary>
    public class DecisionRecord
    {
        public int FromNode { get; set; }
        public string Text { get; set; } = "";
        public int Node { get; set; }
    }

    /// <summary>
    /// A legacy guided-diagnostics decision chart (Chartname, Nodes, Decisions; JSON-serialisable),
    /// walked node by node on the node screens.
    /// </summary>
    public class ChartProcedure
    {
        public string Chartname { get; set; } = "";
        public List<QuestionRecord> Nodes { get; set; } = new List<QuestionRecord>();
        public List<DecisionRecord> Decisions { get; set; } = new List<DecisionRecord>();

        public QuestionRecord getQuestionRecordForNodeID(int nodeId)
        {
            return Nodes.FirstOrDefault(n => n.Node == nodeId) ?? new QuestionRecord { Node = nodeId };
        }

        public IEnumerable<DecisionRecord> getDecisionRecordsForNodeID(int nodeId)
        {
            return Decisions.Where(d => d.FromNode == nodeId).ToList();
        }

        /// <summary>Shows node <paramref name="node"/> on the screen for its node type.</summary>
        public void StartScreenWithNodeID(int node, string lastNodeType, int lastNodeId)
        {
            App.Log.Debug("ChartProcedure " + Chartname + ": node " + node + " after " + lastNodeType + " " + lastNodeId);
            ScreenManager sm = App.Instance.ScreenManager;
            MainWindow mw = (MainWindow)App.Instance.MainWindow;
            Screens.Base_Screen next;
            switch (getQuestionRecordForNodeID(node).Type.ToUpperInvariant())
            {
                case "INSTRUCTION":
                    mw.MainContentPresenter.Content = sm.Instruction_Node_Screen;
                    sm.Instruction_Node_Screen.StartScreen(this, node);
                    return;
                case "CONCLUSION":
                    mw.MainContentPresenter.Content = sm.Conclusion_Node_Screen;
                    sm.Conclusion_Node_Screen.StartScreen(this, node);
                    return;
                case "TROUBLECODE": next = sm.TroubleCode_Node_Screen; break;
                case "WARMUP": next = sm.WarmUp_Node_Screen; break;
                case "IDLESPEED": next = sm.IdleSpeed_Node_Screen; break;
                case "IDLE": next = sm.Idle_Node_Screen; break;
                default:
                    mw.MainContentPresenter.Content = sm.Question_Node_Screen;
                    sm.Question_Node_Screen.StartScreen(this, node, lastNodeType, lastNodeId);
                    return;
            }
            // Back from these steps goes to the menu, as from a question or instruction step.
            sm.Back_Screen = sm.Menu_Screen;
            mw.MainContentPresenter.Content = next;
            next.StartScreen();
        }
    }
}
