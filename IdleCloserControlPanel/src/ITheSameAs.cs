namespace IdleCloser.ControlPanel
{
    /// <summary>
    /// Tells whether two items stand for the same thing, whatever their changing fields, so that a
    /// list can be merged in place.
    /// </summary>
    interface ITheSameAs<T>
    {
        bool TheSameAs(T other);
    }
}
