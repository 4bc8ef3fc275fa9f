namespace SessionLimit.Model.Attributes;

/// <summary>
/// GeneralIgnore sınıfı, sessionlimit bünyesindeki projelerde model sınıfı propertyleri ile çalışırken modelleme adına göz ardı edilmesi istenilen propertytileri işaretlememize
/// yarayan sınıftır.   
/// </summary>
public class GeneralIgnore : Attribute
{
}
