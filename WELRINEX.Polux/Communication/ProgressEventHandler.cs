using System;

namespace WELRINEX.Polux.Communication
{
    /// <summary>
    /// Delegate poru le progress.
    /// </summary>
    /// <param name="p_objSender"></param>
    /// <param name="p_pargMessage"></param>
    public delegate void ProgressEventHandler(object p_objSender, ProgressEventHandlerArgs p_pargMessage);
}
