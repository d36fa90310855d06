namespace PWBaseAddin.BaseClasses
{
    /// <summary>
    /// State of a clsBaseAction. The three end states come after the others, so that every end state
    /// compares greater than or equal to Done. The files spell the end states in several ways; each
    /// other spelling is an alias of the one value.
    /// </summary>
    public enum enumActionState
    {
        NotStarted,
        Running,
        Done,
        Canceled,
        Failed,

        done = Done,
        FINISHED = Done,
        Finished = Done,
        Successful = Done,

        canceled = Canceled,
        Cancelled = Canceled,
        CANCELLED = Canceled,
        CancelAction = Canceled,

        FAILED = Failed,
        Error = Failed,
        error = Failed,
        Aborted = Failed
    }
}
