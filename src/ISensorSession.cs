/*
 * Declares a disposable session whose Read call returns one sensor sample.
 */
using System;
namespace PiscisSensorHost
{
    interface ISensorSession:IDisposable{SensorSample Read();}
}
