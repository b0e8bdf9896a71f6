/*
 * Searches an in-memory collection of integration targets for those matching a transition, running
 * the search off the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Traces
{
    public class MrmDataBaseHelper
    {
        public IEnumerable<IntegrationTarget> dataSource { get; private set; }

        public MrmDataBaseHelper()
        {
        }

        /// <summary>
        /// Runs FindTargetsWithTolerance with a default TransitionTolerance on the thread pool.
        /// dataSource is whatever SetStaticDataSource last stored and is null before any such call;
        /// ConnectToDataBase doesn't set it.
        /// </summary>
        public async Task<IEnumerable<IntegrationTarget>> SearchCompoundForTransition(Transition transition, bool compareCE)
        {
            IEnumerable<IntegrationTarget> results = await Task<IEnumerable<IntegrationTarget>>.Run(() =>
            {
                return PerformSearch(transition, compareCE);
            });

            return results;
        }

        private IEnumerable<IntegrationTarget> PerformSearch(Transition transition, bool compareCE)
        {
            return transition.FindTargetsWithTolerance(this.dataSource, new TransitionTolerance(), compareCE);
        }

        public void SetStaticDataSource(IEnumerable<IntegrationTarget> targets)
        {
            this.dataSource = targets;
        }

        public void ConnectToDataBase()
        {
        }
    }
}
