/*
 * Polyline entity stored as a list of vertices, each wrapping one point.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

public class DPolyline : DEntityBase
{
  
    public List<DVertex> Vertexes { get; set; }
}

public class DVertex
{

    public DPoint Point { get; set; }
   
}
