/*
 * Declares an internal Scan type whose only member is an empty parameterless constructor.
 */
using System.ComponentModel.Design.Serialization;
using System.Runtime;
using System.Security.Principal;
using CellAPI.Scanning;
using CellAPI.Detection;
using CellAPI.Detection.HeuristicEngine;
using System.ComponentModel.Design;

namespace CellAPI.Scanning
{
    internal class Scan
    {
       
        public Scan() {  }

       
    }
}
