using System;
using IxleZo.Services.ProgressBarService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IxleZo.Fabrics.ProgressBarServiceFabric
{
    interface IProgressBarServiceFabric
    {
        /// <summary>A new progress list for one window.</summary>
        IProgressBarService CreateProgressBarService();
    }

    class ProgressBarServiceFabric : IProgressBarServiceFabric
    {
        private readonly IServiceProvider _serviceProvider;

        public ProgressBarServiceFabric(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public IProgressBarService CreateProgressBarService()
        {
            return new ProgressBarService(_serviceProvider.GetRequiredService<ILogger<ProgressBarService>>());
        }
    }
}
