using System.IO;
using System.Linq;
using Diagnostic_Tool.Procedures;
using Newtonsoft.Json;
using Xunit;

namespace Diagnostic_Tool.Tests
{
    public class GuidedDiagnosticsTests
    {
        /// <summary>
        /// The chart the stand-in serves, read in ChartProcedure's JSON form and walked by the node screens'
        /// rules (a question follows its yes/no decision, an instruction its first one), reaches a conclusion
        /// from both answers of its first question.
        /// </summary>
        [Fact]
        public void ServedChartWalksFromBothAnswersOfItsFirstQuestionToAConclusion()
        {
            ChartProcedure chart = JsonConvert.DeserializeObject<ChartProcedure>(File.ReadAllText("gdcharts/1.json"));

            foreach (string firstAnswer in new[] { Strings.q_node_12, Strings.q_node_13 })
            {
                int node = chart.Nodes[0].Node;
                string answer = firstAnswer;
                string type;
                int steps = 0;
                while ((type = chart.getQuestionRecordForNodeID(node).Type) != "CONCLUSION")
                {
                    Assert.True(++steps <= chart.Nodes.Count, "the walk from " + firstAnswer + " loops");
                    DecisionRecord next = chart.getDecisionRecordsForNodeID(node)
                        .First(d => type != "QUESTION" || d.Text.ToLower().Equals(answer));
                    node = next.Node;
                    answer = Strings.q_node_13;
                }
            }
        }
    }
}
