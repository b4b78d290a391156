namespace JalveVel.Execution.ExcelFacade
{
}
