/*
 * Declares a delegate type that takes no arguments and returns nothing.
 */
namespace Zenvizo
{
    #region Delegates

    public delegate void DelegateCloseSplash();

    #endregion  Delegates
}
