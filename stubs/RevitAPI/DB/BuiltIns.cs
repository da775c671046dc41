// Stand-in (remplacement minimal) de l'API Revit (Autodesk.Revit.DB) : seules les valeurs utilisées par MelriLix.
// Les valeurs numériques sont propres au stand-in (négatives, pour ne pas croiser les ElementId d'éléments).
namespace Autodesk.Revit.DB;

public enum BuiltInCategory
{
    OST_Walls = -1001,
    OST_Doors = -1002,
    OST_Windows = -1003,
    OST_Floors = -1004,
    OST_Columns = -1005,
    OST_StructuralFraming = -1006,
    OST_Roofs = -1007,
    OST_Furniture = -1008,
    OST_Stairs = -1009,
    OST_Railings = -1010,
    OST_Rooms = -1011,
    OST_Sprinklers = -1012,
    OST_FireAlarmDevices = -1013,
    OST_ProjectBasePoint = -1014,
    OST_SharedBasePoint = -1015
}

public enum BuiltInParameter
{
    ALL_MODEL_FAMILY_NAME = -2001,
    ALL_MODEL_TYPE_NAME = -2002,
    ALL_MODEL_MARK = -2003,
    ELEM_FAMILY_AND_TYPE_PARAM = -2004,
    ELEM_MATERIAL_PARAM = -2005,
    CURVE_ELEM_LENGTH = -2006,
    HOST_AREA_COMPUTED = -2007,
    HOST_VOLUME_COMPUTED = -2008,
    WALL_USER_HEIGHT_PARAM = -2009,
    FLOOR_ATTR_THICKNESS_PARAM = -2010,
    DOOR_WIDTH = -2011,
    DOOR_HEIGHT = -2012,
    WINDOW_WIDTH = -2013,
    WINDOW_HEIGHT = -2014,
    FAMILY_HEIGHT_PARAM = -2015,
    INSTANCE_LENGTH_PARAM = -2016,
    BASEPOINT_EASTWEST_PARAM = -2017,
    BASEPOINT_NORTHSOUTH_PARAM = -2018,
    BASEPOINT_ELEVATION_PARAM = -2019,
    BASEPOINT_ANGLETON_PARAM = -2020
}
