// The KukaCore example: prints every event, connects to the robot, then calls the KukaCore method named on each typed line
// with the numbers that follow it, e.g. "DriveToRobotPosition 100 200 300 10 20 30 2 6". End of input ends the robot program.
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;

namespace KukaCoreInterface
{
    class KukaCoreExample
    {
        /// <summary>
        /// Called by each compiled event handler that Main attaches. parameters and values are
        /// parallel arrays, so every argument prints after its own name, e.g. "Name: x=1 y=True".
        /// </summary>
        static void Print(string name, string[] parameters, object[] values)
        {
            Console.WriteLine(name + ": " + string.Join(" ", parameters.Select((parameter, i) => parameter + "=" + values[i])));
        }

        static void Main()
        {
            KukaCore core = new KukaCore();
            // Print is private, so NonPublic is needed; without it GetMethod returns null and
            // Expression.Call fails for every event.
            MethodInfo print = typeof(KukaCoreExample).GetMethod("Print", BindingFlags.NonPublic | BindingFlags.Static);
            foreach (EventInfo callback in typeof(KukaCore).GetEvents())
            {
                // Builds one expression parameter for each argument of the event delegate's
                // Invoke, keeping its type and name, so the lambda built below has the exact
                // signature the event needs, whatever its arguments are.
                ParameterExpression[] parameters = callback.EventHandlerType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
                // Convert to object boxes value-type arguments such as doubles and bools. Without
                // it NewArrayInit rejects them, because its elements must be of type object.
                Expression body = Expression.Call(print, Expression.Constant(callback.Name),
                                                  Expression.Constant(parameters.Select(p => p.Name).ToArray()),
                                                  Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
                // Passing EventHandlerType makes Compile return a delegate of the event's own
                // type. A different delegate type would make AddEventHandler throw.
                callback.AddEventHandler(core, Expression.Lambda(callback.EventHandlerType, body, parameters).Compile());
            }

            core.ConnectAndListen();
            // shown keeps the last state printed, so while polling every 100 ms each new state
            // text appears once instead of ten times a second.
            string state = "", shown = "";
            while (!core.IsConnected(ref state))
            {
                if (state != shown)
                {
                    Console.WriteLine(state);
                    shown = state;
                }
                Thread.Sleep(100);
            }
            Console.WriteLine("Connected");

            // DeclaredOnly leaves out the methods inherited from object, and IsSpecialName leaves
            // out event add/remove and property accessors, so only KukaCore's own commands can be
            // named.
            MethodInfo[] methods = typeof(KukaCore).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).Where(m => !m.IsSpecialName).ToArray();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // A null separator array splits on any whitespace. With RemoveEmptyEntries a blank
                // line gives no words, matches no method and prints the list of methods.
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                MethodInfo method = methods.FirstOrDefault(m => words.Length > 0 && m.Name == words[0]);
                ParameterInfo[] parameters = method == null ? new ParameterInfo[0] : method.GetParameters();
                // Only by-value parameters are typed in. Ref parameters are outputs, so a method
                // whose parameters are all ref is typed by its name alone.
                if (method == null || parameters.Count(p => !p.ParameterType.IsByRef) != words.Length - 1)
                {
                    Console.WriteLine(method == null ? "usage: METHOD NUMBERS..., METHOD one of " + string.Join(", ", methods.Select(m => m.Name))
                                                     : "usage: " + method.Name + string.Concat(parameters.Where(p => !p.ParameterType.IsByRef).Select(p => " " + p.Name)));
                    continue;
                }
                int word = 1;
                // Ref arguments start as "" for strings and as the element type's default
                // otherwise, e.g. 0.0 for ref double. Each by-value parameter takes the next word,
                // converted with the current culture. ToArray runs the Select once, in parameter
                // order, which is what lets word++ pair words with parameters.
                object[] args = parameters.Select(p => p.ParameterType.IsByRef ? (p.ParameterType.GetElementType() == typeof(string) ? "" : Activator.CreateInstance(p.ParameterType.GetElementType()))
                                                                               : Convert.ChangeType(words[word++], p.ParameterType)).ToArray();
                object result = method.Invoke(core, args);
                // Invoke writes each ref result back into args, so the values printed after the
                // return value are the ones the call set.
                Console.WriteLine(method.Name + (method.ReturnType == typeof(void) ? " done" : " returned " + result)
                                  + string.Concat(parameters.Where(p => p.ParameterType.IsByRef).Select(p => " " + p.Name + "=" + args[p.Position])));
            }
            core.AbortRobotProgram();
        }
    }
}
