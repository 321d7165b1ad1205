/*
 * Holds a staff record as kept in the software, including the BiometricId that terminal user
 * records also carry, plus shift and weekly-off fields. Most fields are plain strings, dates
 * included, and Password defaults to empty and IsActive to 1.
 */
namespace AttendanceManager.Models
{
    public class Employee
    {
        public int    Id               { get; set; }
        public string EmpCode          { get; set; }
        public string EmployeeName     { get; set; }
        public string FatherName       { get; set; }
        public string CardNo           { get; set; }
        public string ProximityCardNo  { get; set; }
        public string EmailID          { get; set; }
        public string PhoneNo          { get; set; }
        public string MobileNo         { get; set; }
        public string Department       { get; set; }
        public string Designation      { get; set; }
        public string CompanyName      { get; set; }
        public string OfficeTimePolicy { get; set; }
        public string DateOfBirth      { get; set; }
        public string DateOfJoin       { get; set; }
        public string ShiftCode        { get; set; }
        public string WeeklyOff        { get; set; }
        public string BiometricId      { get; set; }
        public string FirstWeeklyOff   { get; set; }
        public string SecondWeeklyOff  { get; set; }
        public string ValidityStart    { get; set; }
        public string ValidityEnd      { get; set; }
        public string BranchName       { get; set; }
        public string PrimaryDisplayText   { get; set; }
        public string SecondaryDisplayText { get; set; }
        public string NID              { get; set; }
        public string Description      { get; set; }
        /// <summary>
        /// Derived from EmpCode rather than stored: a code that parses as a whole number gives that
        /// number, and anything else gives 0. For example, "0042" gives 42, while "E42", empty or
        /// null give 0, so all non-numeric codes share 0.
        /// </summary>
        public int    EnrollNumber     { get { return int.TryParse(EmpCode, out int n) ? n : 0; } }
        public string Password         { get; set; } = "";
        public int    IsActive         { get; set; } = 1;
    }
}
