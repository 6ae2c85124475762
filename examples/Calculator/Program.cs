/*
 * Example host of a service in a second application domain. Started normally, it starts itself
 * again in a new domain through CrossDomain.InitServer, where it registers its calculator, and
 * then calls the calculator there with the two numbers given on its command line.
 */
using System;
using System.IO;
using PublicSphere;

namespace Calculator
{
    public interface ICalculator
    {
        int Add(int a, int b);

        int Divide(int a, int b);

        void Log(string text);
    }

    [Serializable]
    public class CalculatorException : Exception
    {
        public CalculatorException(string message) : base(message)
        {
        }
    }

    public class Calculator : ICalculator
    {
        public int Add(int a, int b)
        {
            return a + b;
        }

        public int Divide(int a, int b)
        {
            if (b == 0)
            {
                throw new CalculatorException($"Cannot divide {a} by zero.");
            }
            return a / b;
        }

        public void Log(string text)
        {
            Console.WriteLine($"[{AppDomain.CurrentDomain.FriendlyName}] {text}");
        }
    }

    public class Program
    {
        public static void Main(string[] args)
        {
            // Both domains share the exception type, so it arrives as itself.
            ServiceManager.RegisterCommonException<CalculatorException>();
            if (!AppDomain.CurrentDomain.IsDefaultAppDomain())
            {
                Register();
                return;
            }
            if (args.Length != 2)
            {
                Console.WriteLine("usage: Calculator.exe A B");
                return;
            }
            int a = int.Parse(args[0]), b = int.Parse(args[1]);
            var exe = Path.GetFileName(typeof(Program).Assembly.Location);
            CrossDomain.InitServer(AppDomain.CurrentDomain.BaseDirectory, exe, "CalculatorDomain");
            Console.WriteLine($"Ping: {CrossDomain.Ping()}");
            Console.WriteLine($"{a} + {b} = {CrossDomain.RemoteExcute<ICalculator, int>("Add", a, b)}");
            CrossDomain.RemoteExcute<ICalculator>("Log", $"asked for {a} and {b}");
            try
            {
                Console.WriteLine($"{a} / 0 = {CrossDomain.RemoteExcute<ICalculator, int>("Divide", a, 0)}");
            }
            catch (CalculatorException ex)
            {
                Console.WriteLine($"{ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>Runs in the new domain: the service, and a listener for its requests.</summary>
        public static void Register()
        {
            ServiceManager.AddService(new Calculator());
            ServiceManager.AttachRequestListener<ICalculator>((method, parameters) =>
                Console.WriteLine($"[{AppDomain.CurrentDomain.FriendlyName}] request {method}({parameters.Replace("\r\n", ", ")})"));
        }
    }
}
