// DrateVik's PointVertex (a vertex at parameter T of a segment) is QuavaFen's SegVertex
global using PointVertex = QuavaFen.SegVertex;
