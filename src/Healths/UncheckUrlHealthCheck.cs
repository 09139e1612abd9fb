/*
 * Reports Healthy without probing any endpoint; any exception becomes the registration's
 * configured failure status.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Melnoren.Http.Healths;

class UncheckUrlHealthCheck : IHealthCheck
{
	public async Task<HealthCheckResult> CheckHealthAsync(
		HealthCheckContext context,
		CancellationToken cancellationToken = default(CancellationToken)
	)
	{
		try
		{
			// Completes synchronously; only satisfies the async signature.
			await Task.CompletedTask;
			return HealthCheckResult.Healthy(null, null);
		}
		catch (Exception exception)
		{
			return new HealthCheckResult(context.Registration.FailureStatus, null, exception);
		}
	}
}
