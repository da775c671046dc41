/*
 * Defines concrete element kinds derived from BimElement. Each adds typed geometry fields and a
 * Material string alongside the shared identity fields and the Parameters dictionary. The typed
 * properties are plain doubles that default to 0 and are separate from Parameters. A value read
 * through GetDouble is therefore not reflected in, for example, Wall.Area. No units are declared
 * on these fields, and the classes carry no logic.
 */
namespace MelriLix.Core.Models
{
    public class Wall : BimElement
    {
        /// <summary>
        /// Because this is a non-nullable double, zero cannot be told apart from an unset value,
        /// unlike GetDouble, which returns null for a missing parameter.
        /// </summary>
        public double Area { get; set; }
        public double Volume { get; set; }
        public double Length { get; set; }
        public double Height { get; set; }
        public double Thickness { get; set; }
        public string Function { get; set; }
        public string Material { get; set; }
    }

    public class Door : BimElement
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public string Mark { get; set; }
        public string Material { get; set; }
    }

    public class Floor : BimElement
    {
        public double Area { get; set; }
        public double Volume { get; set; }
        public double Thickness { get; set; }
        public string Material { get; set; }
    }

    public class Window : BimElement
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public string Mark { get; set; }
        public string Material { get; set; }
    }

    public class Column : BimElement
    {
        public double Area { get; set; }
        public double Volume { get; set; }
        public double Length { get; set; }
        public string Material { get; set; }
    }

    public class Slab : BimElement
    {
        public double Area { get; set; }
        public double Volume { get; set; }
        public double Thickness { get; set; }
        public string Material { get; set; }
    }

    /// <summary>
    /// Beam and StructuralElement declare the same three members but are distinct types, so code
    /// that matches on type must handle each one.
    /// </summary>
    public class Beam : BimElement
    {
        public double Length { get; set; }
        public double CrossSectionArea { get; set; }
        public string Material { get; set; }
    }

    public class Roof : BimElement
    {
        public double Area { get; set; }
        public double Volume { get; set; }
        public double Thickness { get; set; }
        public string Material { get; set; }
    }

    /// <summary>
    /// Carries Length and Diameter instead of Area or Volume, so area-based calculations cannot
    /// read a size from it directly.
    /// </summary>
    public class MepElement : BimElement
    {
        public string SystemType { get; set; }
        public double Length { get; set; }
        public double Diameter { get; set; }
        public string Material { get; set; }
    }

    public class Furniture : BimElement
    {
        public double Length { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string Material { get; set; }
    }

    public class Site : BimElement
    {
        public double Area { get; set; }
        public double Volume { get; set; }
        public string Material { get; set; }
    }

    public class StructuralElement : BimElement
    {
        public double Length { get; set; }
        public double CrossSectionArea { get; set; }
        public string Material { get; set; }
    }
}
