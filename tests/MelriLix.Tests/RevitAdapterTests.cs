using System.Globalization;
using Autodesk.Revit.DB;
using MelriLix.Bootstrapper;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Licensing;
using MelriLix.Ifc;
using MelriLix.Revit;
using Microsoft.Extensions.DependencyInjection;
using CoreModels = MelriLix.Core.Models;

namespace MelriLix.Tests;

public class RevitAdapterTests
{
    private const double Ft = 0.3048;

    /// <summary>A document as Revit would hand it: a wall, a door hosted in it, a floor and a link.</summary>
    private static Document BuildDocument()
    {
        var doc = new Document { PathName = "/projets/Maison.rvt", Title = "Maison" };
        var level = doc.Add(new Level { Name = "Niveau 1" });
        var concrete = doc.Add(new Material { Name = "Béton" });

        var wallType = doc.Add(new WallType { Name = "Béton 20 cm", Width = 0.2 / Ft });
        var wall = doc.Add(new Autodesk.Revit.DB.Wall { Name = "Béton 20 cm", Category = new Category(BuiltInCategory.OST_Walls, "Murs"), LevelId = level.Id, TypeId = wallType.Id,
            BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(5 / Ft, 0.2 / Ft, 3 / Ft) } });
        // Affichée en pieds-pouces comme dans un projet impérial ; la valeur interne reste en pieds.
        wall.Parameters.Add(new Parameter("Longueur", 5 / Ft, UnitTypeId.FeetFractionalInches, BuiltInParameter.CURVE_ELEM_LENGTH));
        wall.Parameters.Add(new Parameter("Surface", 15 / (Ft * Ft), UnitTypeId.SquareMeters, BuiltInParameter.HOST_AREA_COMPUTED));
        wall.MaterialIds.Add(concrete.Id);

        var doorSymbol = doc.Add(new FamilySymbol { Name = "90 x 210", Family = doc.Add(new Family { Name = "Porte simple" }) });
        doorSymbol.Parameters.Add(new Parameter("Largeur", 0.9 / Ft, UnitTypeId.Meters, BuiltInParameter.DOOR_WIDTH));
        doc.Add(new FamilyInstance { Name = "90 x 210", Category = new Category(BuiltInCategory.OST_Doors, "Portes"), LevelId = level.Id, TypeId = doorSymbol.Id, Host = wall });

        var floor = doc.Add(new Autodesk.Revit.DB.Floor { Name = "Dalle", Category = new Category(BuiltInCategory.OST_Floors, "Sols"), LevelId = level.Id, TypeId = doc.Add(new ElementType { Name = "Dalle 20 cm" }).Id });
        floor.Parameters.Add(new Parameter("Surface", 50 / (Ft * Ft), UnitTypeId.SquareMeters, BuiltInParameter.HOST_AREA_COMPUTED));

        var linkType = doc.Add(new RevitLinkType { Name = "Structure.rvt", AttachmentType = AttachmentType.Attachment, PathName = "/projets/Structure.rvt" });
        doc.Add(new RevitLinkInstance { Name = "Structure.rvt : 1", TypeId = linkType.Id, LinkDocument = new Document { Title = "Structure" } });
        return doc;
    }

    private static ServiceProvider Container(Document doc, bool validLicence)
    {
        var services = new ServiceCollection().AddCoreServices().AddIfc();
        services.AddSingleton<ILicenseManager>(new TestLicenseManager(valid: validLicence));
        return services.AddRevit(doc).BuildServiceProvider();
    }

    [Fact]
    public async Task TheOpenDocumentLoadsThroughTheRevitRegistration()
    {
        // La culture d'un poste français, qui écrit 0,2 et non 0.2.
        CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
        var doc = BuildDocument();
        using var services = Container(doc, validLicence: true);
        var models = services.GetRequiredService<IModelService>();

        Assert.True(models.ValidateModel(doc));
        var elements = await models.LoadModelAsync(doc);

        var wall = Assert.Single(elements.OfType<CoreModels.Wall>());
        var door = Assert.Single(elements.OfType<CoreModels.Door>());
        var floor = Assert.Single(elements.OfType<CoreModels.Floor>());
        Assert.Equal(5.0, wall.Length, 6);
        Assert.Equal(5.0, (double)wall.Parameters["Longueur"]!, 6);
        Assert.Equal(15.0, wall.Area, 6);
        Assert.Equal("Béton", wall.Material);
        // Les lecteurs (conflits, comparaison, index spatial) lisent ces textes avec la culture invariante.
        Assert.Equal(("0.00,0.00", "5.00x0.20x3.00", "5.0000,0.2000,3.0000"),
            (wall.Parameters["Location"], wall.Parameters["BoundingBox"], wall.Parameters["BoundingBoxMax"]));
        Assert.Equal(0.9, door.Width, 6);
        Assert.Equal(wall.Id, door.Parameters["Host Id"]?.ToString());
        Assert.Equal(50.0, floor.Area, 6);
        Assert.All(elements, e => Assert.Equal("Niveau 1", e.Level));
        Assert.Equal(1, Convert.ToInt32(elements[0].Parameters["_RevitLinks_Count"]));
        Assert.Equal("/projets/Maison.rvt", services.GetRequiredService<IRevitDocumentProvider>().PathName);
    }

    [Fact]
    public async Task AnInvalidLicenceStopsTheRevitExtraction()
    {
        var doc = BuildDocument();
        using var services = Container(doc, validLicence: false);
        await Assert.ThrowsAsync<LicenseNotValidException>(() => services.GetRequiredService<IModelService>().LoadModelAsync(doc));
    }
}
