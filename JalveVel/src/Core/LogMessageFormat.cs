namespace JalveVel.Core
{
}
