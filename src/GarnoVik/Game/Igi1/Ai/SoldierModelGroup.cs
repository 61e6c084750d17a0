/*
 * Groups agents that share one body model, keeping them in the order they were added and rejecting
 * a null body or agent.
 */
using System;
using System.Collections.Generic;

namespace GarnoVik.Game.Igi1.Ai
{
    public sealed class SoldierModelGroup
    {
        private readonly List<SoldierAgent> _agents;

        public SoldierModelGroup(SoldierBodyModel body)
        {
            _agents = new List<SoldierAgent>();
            Body = body ?? throw new ArgumentNullException(nameof(body));
        }

        public SoldierBodyModel Body { get; }

        public IReadOnlyList<SoldierAgent> Agents => _agents;

        public void Add(SoldierAgent agent)
        {
            ArgumentNullException.ThrowIfNull(agent);
            _agents.Add(agent);
        }

        /// <summary>
        /// Returns false when the agent is absent; Add allows duplicates, so only the first
        /// occurrence is removed.
        /// </summary>
        public bool Remove(SoldierAgent agent) => _agents.Remove(agent);
    }
}
