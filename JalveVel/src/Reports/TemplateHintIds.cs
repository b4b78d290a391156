namespace JalveVel.Reports
{
}
