/*
 * A concrete data provider that keeps the report, DAG and tundra log objects passed to its
 * constructor and returns them unchanged from the base class's abstract properties. All query
 * logic is inherited from BaseBuildPipelineDataProvider, so this type only decides where the data
 * comes from.
 */
using Analytics.IBP;
using Analytics.IBP.BuildReport;
using Analytics.IBP.PlayerDag;
using Analytics.IBP.TundraLog;

namespace Analytics.IBP
{
    public class DefaultBuildPipelineDataProvider : BaseBuildPipelineDataProvider
    {
        private readonly BuildReportData _buildReport;
        private readonly PlayerDagData _playerDag;
        private readonly TundraLogData _tundraLog;

        public DefaultBuildPipelineDataProvider(BuildReportData buildReport, PlayerDagData playerDag,
            TundraLogData tundraLog)
        {
            _buildReport = buildReport;
            _playerDag = playerDag;
            _tundraLog = tundraLog;
        }
        
        protected override BuildReportData BuildReport => _buildReport;

        protected override PlayerDagData PlayerDag => _playerDag;

        protected override TundraLogData TundraLog => _tundraLog;
    }
}
