namespace JalveVel.Edge
{
}
