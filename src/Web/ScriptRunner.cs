using System;

namespace SoldeZo.Web;

/// <summary>
/// Whatever runs a page's JavaScript.
/// </summary>
/// <remarks>
/// Returning the exception rather than throwing it is deliberate: it crosses threads.
/// </remarks>
internal delegate bool ScriptRunner(string javaScript, out Exception? failure);
