/*
 * GetData echoes its number in a sentence, and GetDataUsingDataContract appends "Suffix" only when
 * BoolValue is true.
 */
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class Service1Tests
    {
        [Fact]
        public void GetData_AndDataContract()
        {
            var service = new Service1();
            Assert.Equal("You entered: 7", service.GetData(7));
            Assert.Equal("xSuffix", service.GetDataUsingDataContract(new CompositeType { BoolValue = true, StringValue = "x" }).StringValue);
            Assert.Equal("x", service.GetDataUsingDataContract(new CompositeType { BoolValue = false, StringValue = "x" }).StringValue);
        }
    }
}
