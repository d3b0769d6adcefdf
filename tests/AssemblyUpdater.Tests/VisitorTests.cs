/*
 * Walks this test assembly with a Visitor subclass that records every TypeReference and
 * GenericInstanceType it is handed, together with the context's role, data and the context itself.
 * Fixture uses System.Uri, a type from another assembly, at one site of each kind, so each role
 * can be looked up by type name. Loop's constraint names its own parameter, to check that the walk
 * ends. Each test runs its own full walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;
using Xunit;

namespace AssemblyUpdater.Tests
{
    public class VisitorTests
    {
        /// <summary>
        /// Takes a Type so that typeof(Uri) is stored as a custom attribute argument.
        /// </summary>
        class MarkAttribute : Attribute
        {
            public MarkAttribute(Type type)
            {
            }
        }

        // Uses System.Uri (another assembly) at each kind of site.
        [Mark(typeof(Uri))]
        class Fixture : UriBuilder
        {
            Uri field;
            List<Uri> list;

            Uri Echo(Uri value)
            {
                var local = new Uri(value.ToString());
                // typeof(Uri) compiles to ldtoken, which gives the operand site; comparing it with
                // null keeps the expression in the method body.
                return typeof(Uri) == null ? local : value;
            }

            /// <summary>
            /// The where clause gives the constraint site, with T as its data.
            /// </summary>
            void Constrained<T>() where T : Uri
            {
            }
        }

        /// <summary>
        /// IComparable&lt;T&gt; refers back to T, so following the constraint's generic argument
        /// leads to the same parameter again.
        /// </summary>
        class Loop<T> where T : IComparable<T>
        {
            T item;
        }

        class Recorder : Visitor
        {
            /// <summary>
            /// Item4 keeps the whole context so tests can read its Parent.
            /// </summary>
            public readonly List<Tuple<string, Role, object, Context>> Seen = new List<Tuple<string, Role, object, Context>>();

            protected override void Visit(TypeReference typeReference, Context context)
            {
                Seen.Add(Tuple.Create(typeReference.FullName, context.Role, context.Data, context));
                // The base call continues the walk into the reference's own parts; leaving it out
                // would stop recording below this point.
                base.Visit(typeReference, context);
            }

            protected override void Visit(GenericInstanceType genericInstanceType, Context context)
            {
                Seen.Add(Tuple.Create(genericInstanceType.FullName, context.Role, context.Data, context));
                base.Visit(genericInstanceType, context);
            }
        }

        static Recorder Walk()
        {
            var recorder = new Recorder();
            // Reads the built test assembly from disk and visits all of it.
            AssemblyDefinition.ReadAssembly(typeof(VisitorTests).Assembly.Location).Accept(recorder);
            return recorder;
        }

        static object DataOf(Recorder recorder, string typeName, Role role)
        {
            // Takes only the first match, because one type name and role can occur at several
            // sites.
            var site = recorder.Seen.FirstOrDefault(s => s.Item1 == typeName && s.Item2 == role);
            Assert.True(site != null, string.Format("{0} not seen as {1}", typeName, role));
            return site.Item3;
        }

        [Fact]
        public void Walk_ReportsEachSiteOfAnotherAssemblysType_WithItsRoleAndData()
        {
            var recorder = Walk();
            var uri = typeof(Uri).FullName;

            Assert.Equal("Fixture", ((TypeDefinition) DataOf(recorder, typeof(UriBuilder).FullName, Role.BaseType)).Name);
            Assert.Equal("field", ((FieldDefinition) DataOf(recorder, uri, Role.FieldType)).Name);
            Assert.Equal("value", ((ParameterDefinition) DataOf(recorder, uri, Role.ParameterType)).Name);
            Assert.IsType<MethodReturnType>(DataOf(recorder, uri, Role.ReturnType));
            Assert.IsType<VariableDefinition>(DataOf(recorder, uri, Role.LocalType));
            // The generic argument site is List<Uri>, whose instance type is the data.
            Assert.IsType<GenericInstanceType>(DataOf(recorder, uri, Role.GenericArgument));
            Assert.Equal("T", ((GenericParameter) DataOf(recorder, uri, Role.Constraint)).Name);
            Assert.IsType<CustomAttribute>(DataOf(recorder, uri, Role.AttributeArgument));
            // A member reference declared on Uri, such as the constructor called in Echo, reports
            // Uri with role Declaring.
            Assert.IsType<MethodReference>(DataOf(recorder, uri, Role.Declaring));

            // Single demands exactly one Uri ldtoken operand whose parent context's data is the
            // Echo method.
            var operand = recorder.Seen.Single(s => s.Item1 == uri && s.Item2 == Role.OperandType && ((MethodDefinition) s.Item4.Parent.Data).Name == "Echo");
            Assert.Equal(OpCodes.Ldtoken, ((Instruction) operand.Item3).OpCode);
        }

        [Fact]
        public void Walk_ConstraintNamingItsOwnParameter_DoesNotLoop()
        {
            // Single also fails if the constraint is reported more than once.
            var constraint = Walk().Seen.Single(s => s.Item2 == Role.Constraint && s.Item1.StartsWith("System.IComparable"));

            Assert.Equal("T", ((GenericParameter) constraint.Item3).Name);
        }
    }
}
