using APIUpdater.Framework.Configuration;

namespace APIUpdater.Framework
{
    /// <summary>
    /// A rule: what it applies to (Source) and what that becomes (Target).
    /// </summary>
    public abstract class UpdateStepConfig<TSource, TTarget> : IUpdateStepConfig
    {
        protected UpdateStepConfig(TSource source, TTarget target)
        {
            Source = source;
            Target = target;
        }

        public TSource Source { get; private set; }

        public TTarget Target { get; private set; }

        // No rule that an API assembly declares asks for another round.
        public bool ForceUpdateRound { get; private set; }

        public override string ToString()
        {
            return string.Format("{0} -> {1}", Source, Target);
        }
    }
}
