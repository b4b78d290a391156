namespace JalveVel.Edge.Scripting.DataProvider
{
}
