/*
 * Supplies a month-based date window for an export and passes execution to RunExporter of
 * ExporterPluginBase; "CE" still defaults its start to stateService.GetLastDateForPrice() when no
 * start is given.
 */
using Dravodor.VarastoStore.ExporterPlugins.Infrastructure;
using Dravodor.VarastoStore.PluginInterface;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.ExporterPlugins
{
	public class MonthlyExporterPlugin : ExporterPluginBase
	{
		protected override DateTime? GetStartDate(string dataType, DateTime? startDate = null)
		{
			if (dataType.Equals("CE"))
			{
				return startDate ?? stateService.GetLastDateForPrice();
			}

			// If GetFirstDayOfMonth() yields 1 March, the default window runs from 1 February
			// through the last day of February (from GetEndDate), so consecutive monthly runs
			// neither overlap nor leave gaps.
			return startDate.HasValue ? startDate.Value.Date : DateTime.Now.GetFirstDayOfMonth().AddMonths(-1);
		}

		protected override DateTime GetEndDate(string dataType, DateTime? endDate = null)
		{
			return endDate.HasValue ? endDate.Value.Date : DateTime.Now.GetFirstDayOfMonth().AddDays(-1);
		}

		protected override Dictionary<string, object> AdditionalParameters
		{
			get
			{
				return new Dictionary<string, object>
				{
					{ "CzyCalosciowy",  false }
				};
			}
		}

        public override async Task<bool> Execute(string connectionString, IList<Parameter> parameters, CancellationToken cancellationToken)
        {
            return await base.RunExporter(connectionString, parameters, cancellationToken);
        }

		protected override string GetAuthKey()
		{
			return "<MONTHLY_EXPORTER_AUTH_KEY>";
		}
	}
}
