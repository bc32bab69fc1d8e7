/*
 * Supplies the date window and extra parameters for a daily export and passes execution to
 * RunExporter of ExporterPluginBase. Only "CE" takes its default start from stateService; every
 * other data type gets a fixed trailing window.
 */
using Dravodor.VarastoStore.ExporterPlugins.Infrastructure;
using Dravodor.VarastoStore.PluginInterface;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.ExporterPlugins
{
    public class DailyExporterPlugin : ExporterPluginBase
	{
		protected override DateTime? GetStartDate(string dataType, DateTime? startDate = null)
		{
			if (dataType.Equals("CE"))
			{
				// Unlike the other types, a CE start date, whether given or read from state, is
				// not cut back to midnight.
				return startDate ?? stateService.GetLastDateForPrice();
			}

			// Run on the 10th with no dates given, non-CE data covers the 7th through the 9th (end
			// from GetEndDate), so today is left out.
			return startDate.HasValue? startDate.Value.Date : DateTime.Now.Date.AddDays(-3);
		}

		protected override DateTime GetEndDate(string dataType, DateTime? endDate = null)
		{
			return endDate.HasValue ? endDate.Value.Date : DateTime.Now.Date.AddDays(-1);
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
			return "<DAILY_EXPORTER_AUTH_KEY>";
		}
	}
}
