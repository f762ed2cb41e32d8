/*
 * Declares a generic callback that takes old and new values, and a parameterless action delegate.
 */
using System;
using LANVENO.Server.Contracts;
using ElvoLor;

namespace ASCOM.LANVENO.Kepler.LanvenoServer {
    public delegate void RaisePropertyChangedDelegate<in T>(T oldValue, T newValue);
    public delegate void Func();

}
