/*
 * Checks the cross-domain service layer in two ways: one test starts the Calculator example in a
 * new domain and calls it by method name through CrossDomain, and the other uses the
 * ServiceManager registry directly in the current domain.
 */
using System;
using System.Reflection;
using Calculator;
using PublicSphere;
using Xunit;

namespace PublicSphere.Tests
{
    public interface IGreeter
    {
        string Greet(string name);
    }

    public class Greeter : IGreeter
    {
        public string Greet(string name)
        {
            return $"Hello, {name}";
        }
    }

    public class CrossDomainTests
    {
        [Fact]
        public void ServiceRunsInTheExamplesDomain()
        {
            ServiceManager.RegisterCommonException<CalculatorException>();
            // Expects the example's executable in the test output directory; in the new domain its
            // non-default-domain branch registers the calculator.
            CrossDomain.InitServer(AppDomain.CurrentDomain.BaseDirectory, "Calculator.exe", "TestDomain");

            Assert.True(CrossDomain.Ping());
            Assert.Equal(9, CrossDomain.RemoteExcute<ICalculator, int>("Add", 7, 2));
            CrossDomain.RemoteExcute<ICalculator>("Log", "from the tests");
            // Because CalculatorException is registered as common, the divide-by-zero error
            // arrives as that type with its message intact.
            var common = Assert.Throws<CalculatorException>(() => CrossDomain.RemoteExcute<ICalculator, int>("Divide", 7, 0));
            Assert.Equal("Cannot divide 7 by zero.", common.Message);
            // Too few arguments surface as TargetInvocationException, while a method the interface
            // lacks gives NotImplementedException.
            Assert.Throws<TargetInvocationException>(() => CrossDomain.RemoteExcute<ICalculator, int>("Add", 7));
            Assert.Throws<NotImplementedException>(() => CrossDomain.RemoteExcute<ICalculator, int>("Multiply", 7, 2));
        }

        [Fact]
        public void RegistryFindsServicesByAnyName()
        {
            var first = new Greeter();
            ServiceManager.AddService(first, "welcome");
            // Lookup ignores case and accepts the name given to AddService, the class name or the
            // interface name.
            Assert.Same(first, ServiceManager.GetService("WELCOME").Service);
            Assert.Same(first, ServiceManager.GetService("greeter").Service);
            Assert.Same(first, ServiceManager.GetService("iGreeter").Service);
            Assert.Same(first, ServiceManager.GetService<IGreeter>().Service);
            Assert.True(ServiceManager.AttachRequestListener<IGreeter>((method, parameters) => { }));
            Assert.False(ServiceManager.AttachRequestListener<ICloneable>((method, parameters) => { }));

            var second = new Greeter();
            ServiceManager.AddService(second);
            // A second service for the same interface replaces the first: the new entry has no
            // listener, and the old custom name no longer resolves.
            Assert.Same(second, ServiceManager.GetService<IGreeter>().Service);
            Assert.Null(ServiceManager.GetService<IGreeter>().RequestListener);
            Assert.Null(ServiceManager.GetService("welcome"));
        }
    }
}
