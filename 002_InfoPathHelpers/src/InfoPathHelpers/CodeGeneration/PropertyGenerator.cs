/*
 * Builds a C# source file, using CodeDOM, that gives typed properties and collections over an
 * InfoPath form's data source, and writes the file out. Generate stores the form's NodeInfo list
 * and the options in static fields. It then declares a partial FormCode class and a Properties
 * namespace, adds the shared base and collection types the options call for, and walks the node
 * tree with ProcessNodeGroup. The walk recurses into groups and emits an XPath constant, an
 * optional backing field and a property for each node. Every generated accessor sends reads and
 * writes either to the form through NodeOperations or, for objects created in memory with _IsNew
 * set, to local backing fields and lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.CodeDom;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using System.Reflection;
using System.IO;
using System.Xml.XPath;
using System.Collections;
using Microsoft.Office.InfoPath;
using InfoPathHelpers.CodeGeneration.Core;
using InfoPathHelpers;
using InfoPathHelpers.InfoPath;
using System.Text.RegularExpressions;
using System.Xml.Schema;

namespace InfoPathHelpers.CodeGeneration
{
    /// <summary>
    /// Every member is static and reads the fields that Generate sets, so the Create helpers only
    /// give correct output when Generate calls them. Each helper returns a freshly built CodeDOM
    /// member, and Generate or another helper attaches it to the right type declaration.
    /// GenerateOutputFile comes from the CodeDomCSharpGenerator base.
    /// </summary>
    public class PropertyGenerator : CodeDomCSharpGenerator
    {
        // Target class
        private static readonly String TargetClassName = "FormCode";

        // Type references
        private static readonly CodeTypeReference StringTypeReference = new CodeTypeReference(typeof(string));
        private static readonly CodeTypeReference IntegerTypeReference = new CodeTypeReference(typeof(int));
        private static readonly CodeTypeReference BooleanTypeReference = new CodeTypeReference(typeof(bool));

        // Generic references
        private static readonly CodeTypeReference GenericTypeReference = new CodeTypeReference("T");
        /// <summary>
        /// Predicate&lt;T&gt; over the generated collection's own type parameter T, used as the
        /// type of the match parameter in the generated Find and FindAll overloads.
        /// </summary>
        private static readonly CodeTypeReference GenericPredicateReference = new CodeTypeReference("Predicate", new[] { GenericTypeReference });

        // NodeInfo type references
        private static readonly CodeTypeReference NodeInfoTypeReference = new CodeTypeReference(typeof(NodeInfo).Name);

        // Enumerator type references
        private static readonly CodeTypeReference GenericIEnumeratorTypeReference = new CodeTypeReference("IEnumerator", new CodeTypeReference[] { GenericTypeReference });

        // InfoPath type references
        private static readonly CodeTypeReference XmlFormHostItemTypeReference = new CodeTypeReference(typeof(XmlFormHostItem).Name);

        // FormContext references
        private static readonly CodeTypeReference IDataSourceContextTypeReference = new CodeTypeReference(typeof(IDataSourceContext).Name);

        // Interop references
        private static readonly CodeTypeReference XPathNavigatorTypeReference = new CodeTypeReference(typeof(XPathNavigator).Name);

        // Operations references
        private static readonly CodeTypeReferenceExpression NodeOperationsReference = new CodeTypeReferenceExpression(typeof(NodeOperations).Name);

        // Backing field references
        private static readonly CodeFieldReferenceExpression FormContextFieldReference = new CodeFieldReferenceExpression(null, "_Context");
        /// <summary>
        /// These field references and _Context above have a null target, so they are emitted as
        /// bare names such as _XPath. Each one binds to whatever the generated class in scope
        /// declares. _Context means FormCode's private field at the root and ContainerBase's
        /// protected field inside containers. The same static objects are reused by many generated
        /// members.
        /// </summary>
        private static readonly CodeFieldReferenceExpression XPathFieldReference = new CodeFieldReferenceExpression(null, "_XPath");
        private static readonly CodeFieldReferenceExpression IndexFieldReference = new CodeFieldReferenceExpression(null, "_Index");
        private static readonly CodeFieldReferenceExpression InternalListFieldReference = new CodeFieldReferenceExpression(null, "_InternalList");
        private static readonly CodeFieldReferenceExpression IsNillableFieldReference = new CodeFieldReferenceExpression(null, "_IsNillable");

        // Parameters
        private static readonly CodeParameterDeclarationExpression FormParameterDeclaration = new CodeParameterDeclarationExpression(IDataSourceContextTypeReference, "context");
        /// <summary>
        /// Parameter declarations are shared objects reused across generated members, so their
        /// names ("context", "xPath", "index", "item", "match") also fix the names used by the
        /// argument references built from them below.
        /// </summary>
        private static readonly CodeParameterDeclarationExpression XPathParameterDeclaration = new CodeParameterDeclarationExpression(StringTypeReference, "xPath");
        private static readonly CodeParameterDeclarationExpression IndexParameterDeclaration = new CodeParameterDeclarationExpression(IntegerTypeReference, "index");
        private static readonly CodeParameterDeclarationExpression ItemParameterDeclaration = new CodeParameterDeclarationExpression(GenericTypeReference, "item");
        private static readonly CodeParameterDeclarationExpression MatchParameterDeclaration = new CodeParameterDeclarationExpression(GenericPredicateReference, "match");

        // Arguments
        private static readonly CodeArgumentReferenceExpression FormArgumentReference = new CodeArgumentReferenceExpression(FormParameterDeclaration.Name);
        /// <summary>
        /// Argument references take their names from the declarations above. A generated member may
        /// only use one of them if it also declares the matching parameter, otherwise the emitted
        /// code names a variable that does not exist.
        /// </summary>
        private static readonly CodeArgumentReferenceExpression XPathArgumentReference = new CodeArgumentReferenceExpression(XPathParameterDeclaration.Name);
        private static readonly CodeArgumentReferenceExpression IndexArgumentReference = new CodeArgumentReferenceExpression(IndexParameterDeclaration.Name);
        private static readonly CodeArgumentReferenceExpression ItemArgumentReference = new CodeArgumentReferenceExpression(ItemParameterDeclaration.Name);
        private static readonly CodeArgumentReferenceExpression MatchArgumentReference = new CodeArgumentReferenceExpression(MatchParameterDeclaration.Name);

        // Common references
        private static readonly CodePropertyReferenceExpression CountPropertyReference = new CodePropertyReferenceExpression(new CodeThisReferenceExpression(), "Count");
        /// <summary>
        /// Static lookup FormCode.DefaultXml, used from the helper types in the Properties
        /// namespace. It resolves there because that namespace's name extends the form namespace,
        /// and C# searches enclosing namespaces when binding a simple type name.
        /// </summary>
        private static readonly CodePropertyReferenceExpression DefaultXmlPropertyReference = new CodePropertyReferenceExpression(new CodeTypeReferenceExpression(TargetClassName), "DefaultXml");
        private static readonly CodePropertyReferenceExpression FormContextPropertyReference = new CodePropertyReferenceExpression(null, "Context");

        /// <summary>
        /// _NewElement holds one element's default XML in a generated collection. InternalAdd,
        /// Insert and InsertFirstElement insert this string into the form when a new item is
        /// created.
        /// </summary>
        private static readonly CodeFieldReferenceExpression NewElementFieldReference = new CodeFieldReferenceExpression(null, "_NewElement");

        /// <summary>
        /// Emits _Context.Select(_XPath), which selects every node matching the collection's path.
        /// The generated Count and Clear(options, fields) use it.
        /// </summary>
        private static readonly CodeMethodInvokeExpression InvokeSelectXPath = new CodeMethodInvokeExpression(FormContextFieldReference, "Select", new CodeExpression[] { XPathFieldReference });
        /// <summary>
        /// Emits ThrowIfOutOfRange(index). It refers to a parameter literally named index, so it
        /// may only be added to members that declare IndexParameterDeclaration, such as the
        /// indexers, Insert and RemoveAt.
        /// </summary>
        private static readonly CodeMethodInvokeExpression InvokeThrowIfOutOfRange = new CodeMethodInvokeExpression(null, "ThrowIfOutOfRange", new CodeExpression[] { IndexArgumentReference });

        /// <summary>
        /// Flags carried down the recursion in ProcessNodeGroup to describe where a node sits.
        /// IsAttribute marks attributes of a field. ParentIsGroup means the node's members go into
        /// a container class. ParentIsRepeating means that container is one item of a repeating
        /// group. HasRepeatingAncestor means some enclosing group repeats, which switches on the
        /// in-memory backing-field code.
        /// </summary>
        [Flags]
        private enum ChildTypeOptions
        {
            None = 0,
            IsAttribute = 1 << 0,
            ParentIsGroup = 1 << 1,
            ParentIsRepeating = 1 << 2,
            HasRepeatingAncestor = 1 << 3
        }

        /// <summary>
        /// Filter chosen by the caller. Each bit is tested with (options &amp; bit) != bit, so a
        /// combined value such as ExcludeAllRepeatingElements counts as set only when all of its
        /// bits are present.
        /// </summary>
        [Flags]
        public enum PropertyGenerationOptions
        {
            None = 0,
            ExcludeAttributes = 1 << 0,
            ExcludeFields = 1 << 1,
            ExcludeRepeatingFields = 1 << 2,
            ExcludeGroups = 1 << 3,
            ExcludeRepeatingGroups = 1 << 4,
            RootOnly = 1 << 5,
            ExcludeAllRepeatingElements = ExcludeRepeatingFields | ExcludeRepeatingGroups,
            /// <summary>
            /// Keeps only non-repeating fields. RootOnly is separate: it stops the recursion below
            /// groups but does not drop the group properties themselves.
            /// </summary>
            IncludeOnlyFields = ExcludeAttributes | ExcludeRepeatingFields | ExcludeGroups | ExcludeRepeatingGroups
        }

        // Context/Schema
        private static FormContext _FormContext;
        /// <summary>
        /// Maps a node's LocalName to a CLR type that takes priority over FormInfo.GetCLRType.
        /// Generate replaces a null argument with an empty dictionary, so ProcessNodeGroup can call
        /// ContainsKey without checking for null.
        /// </summary>
        private static Dictionary<string, Type> _CustomTypeMapping;
        /// <summary>
        /// Every NodeInfo of the form, read once per Generate call. ProcessNodeGroup finds a node's
        /// children by matching each entry's ParentName against the node's Name.
        /// </summary>
        private static List<NodeInfo> _NodeInfo;

        // Compilation Unit
        private static CodeNamespace _PropertiesNamespace;
        /// <summary>
        /// Read throughout the walk, and by Generate itself when it decides which shared types and
        /// whether the DefaultXml members are emitted.
        /// </summary>
        private static PropertyGenerationOptions _PropertyGenerationOptions;

        /// <summary>
        /// Convenience overload: no custom type mapping and no exclusions.
        /// </summary>
        public static void Generate(FormContext formContext)
        {
            Generate(formContext, null, PropertyGenerationOptions.None);
        }

        /// <summary>
        /// Uses the given type mapping, or none when null, and generates every node kind.
        /// </summary>
        public static void Generate(FormContext formContext, Dictionary<string, Type> customTypeMapping)
        {
            Generate(formContext, customTypeMapping, PropertyGenerationOptions.None);
        }

        /// <summary>
        /// Fills the static fields first, because ProcessNodeGroup and the Create helpers read them
        /// instead of taking parameters. A later call overwrites the state of an earlier one, so
        /// calls must run one at a time. The steps that follow build the compile unit, the FormCode
        /// class, the shared base types and the node members, then write the file.
        /// </summary>
        public static void Generate(FormContext formContext, Dictionary<string, Type> customTypeMapping, PropertyGenerationOptions options)
        {
            _FormContext = formContext;
            _CustomTypeMapping = customTypeMapping ?? new Dictionary<string, Type>();
            _PropertyGenerationOptions = options;
            _NodeInfo = FormInfo.GetAllNodeInfo(formContext);

            // Create namespace
            CodeNamespace targetNamespace = new CodeNamespace(_FormContext.Namespace);
            // Helper types go into the form namespace plus ".Properties". For example, form
            // namespace X gives X.Properties, and the imports below also bring it into scope for
            // FormCode.
            _PropertiesNamespace = new CodeNamespace(targetNamespace.Name + ".Properties");

            // A CodeNamespace with an empty name holds only using directives, so the C# generator
            // writes them at file level instead of inside a namespace block. Generated code names
            // types such as XPathNavigator, IDataSourceContext and Regex by their short names and
            // depends on these imports.
            CodeNamespace importsNamespace = new CodeNamespace();
            importsNamespace.Imports.Add(new CodeNamespaceImport("System"));
            importsNamespace.Imports.Add(new CodeNamespaceImport("System.Xml.XPath"));
            importsNamespace.Imports.Add(new CodeNamespaceImport("InfoPathHelpers"));
            importsNamespace.Imports.Add(new CodeNamespaceImport("Microsoft.Office.InfoPath"));
            importsNamespace.Imports.Add(new CodeNamespaceImport("System.Collections.Generic"));
            importsNamespace.Imports.Add(new CodeNamespaceImport("System.Reflection"));
            importsNamespace.Imports.Add(new CodeNamespaceImport("System.Text.RegularExpressions"));
            importsNamespace.Imports.Add(new CodeNamespaceImport(_PropertiesNamespace.Name));

            CodeCompileUnit compileUnit = new CodeCompileUnit();
            compileUnit.Namespaces.Add(importsNamespace);
            compileUnit.Namespaces.Add(targetNamespace);
            compileUnit.Namespaces.Add(_PropertiesNamespace);

            // Public partial FormCode, so its generated members join any other partial declaration
            // of FormCode in the same namespace. The root-level constants, backing fields and
            // properties are added straight into this class.
            CodeTypeDeclaration targetClass = new CodeTypeDeclaration(TargetClassName);
            targetClass.IsClass = true;
            targetClass.IsPartial = true;
            targetClass.TypeAttributes = TypeAttributes.Public;
            targetNamespace.Types.Add(targetClass);

            // Add last access failed field
            targetClass.Members.Add(CreateLastAccessFailedField());
            targetClass.Members.Add(CreateLastAccessFailedProperty());
            // The context field and its lazy Context property must exist on FormCode because
            // root-level simple properties read through Context and complex properties pass
            // Context to their constructors.
            targetClass.Members.Add(CreateContextField());
            targetClass.Members.Add(CreateContextProperty());

            // Moves the navigator to the first element, which is the document element. Its Name is
            // then matched against ParentName to pick the top-level nodes.
            XPathNavigator Root = _FormContext.Navigator;
            Root.MoveToFollowing(XPathNodeType.Element);

            var children = _NodeInfo.FindAll(x => x.ParentName == Root.Name);

            // Add container classes (the collections derive from ContainerBase too)
            if ((_PropertyGenerationOptions & PropertyGenerationOptions.ExcludeGroups) != PropertyGenerationOptions.ExcludeGroups
                || (_PropertyGenerationOptions & PropertyGenerationOptions.ExcludeAllRepeatingElements) != PropertyGenerationOptions.ExcludeAllRepeatingElements)
            {
                // ContainerBase is the base of every container and collection type. It is emitted
                // unless groups and both repeating kinds are all excluded, which is the only case
                // where no type needs it.
                _PropertiesNamespace.Types.Add(CreateContainerBaseClass());
            }

            if ((_PropertyGenerationOptions & PropertyGenerationOptions.ExcludeRepeatingGroups) != PropertyGenerationOptions.ExcludeRepeatingGroups)
            {
                // Repeating groups need RepeatingContainerBase for their item classes and
                // RepeatingGroupCollection<T> to hold and index those items.
                _PropertiesNamespace.Types.Add(CreateCollectionContainerBaseClass());
                _PropertiesNamespace.Types.Add(CreateGenericCollectionClass(true));
            }

            // Create RepeatingElementCollection if we're generating repeating fields
            if ((_PropertyGenerationOptions & PropertyGenerationOptions.ExcludeRepeatingFields) != PropertyGenerationOptions.ExcludeRepeatingFields)
            {
                // RepeatingElementCollection<T> backs every repeating field property, so it is
                // emitted only when repeating fields are kept.
                _PropertiesNamespace.Types.Add(CreateGenericCollectionClass(false));
            }

            // Create default xml dictionary
            var defaultXmlTypeReference = new CodeTypeReference(typeof(Dictionary<string, string>).Name, StringTypeReference, StringTypeReference);
            // DefaultXml maps a node's XPath without indexes to its default element XML. Generated
            // collections read it to get the XML they insert when a new element is added.
            var defaultXmlField = new CodeMemberField(defaultXmlTypeReference, "DefaultXml");
            // The C# generator writes FamilyAndAssembly as internal, which lets the helper types
            // in the same assembly read FormCode.DefaultXml.
            defaultXmlField.Attributes = MemberAttributes.FamilyAndAssembly | MemberAttributes.Static;

            var defaultXmlFieldReference = new CodeFieldReferenceExpression(null, defaultXmlField.Name);
            // The static constructor first creates the dictionary. ProcessNodeGroup then appends
            // one Add(xpath, xml) statement per group or repeating node, so every entry exists
            // before any FormCode member runs.
            var defaultXmlInitializerTypeConstructor = new CodeTypeConstructor();
            defaultXmlInitializerTypeConstructor.Name = targetClass.Name;

            var defaultXmlInitializerStatement = new CodeAssignStatement(defaultXmlFieldReference, new CodeObjectCreateExpression(defaultXmlTypeReference));
            defaultXmlInitializerTypeConstructor.Statements.Add(defaultXmlInitializerStatement);

            var defaultXmlAddMethodRef = new CodeMethodReferenceExpression(defaultXmlFieldReference, "Add");
            // A single walk fills FormCode, the Properties namespace and the static constructor
            // together, starting from the document element's children with no flags set.
            ProcessNodeGroup(children, targetClass, defaultXmlInitializerTypeConstructor, defaultXmlAddMethodRef, ChildTypeOptions.None);

            // DefaultXml and its static constructor are emitted only when some repeating kind is
            // kept. Only code generated for repeating nodes reads the dictionary. Otherwise the
            // Add statements gathered during the walk are left out with the constructor.
            if ((_PropertyGenerationOptions & PropertyGenerationOptions.ExcludeAllRepeatingElements) != PropertyGenerationOptions.ExcludeAllRepeatingElements)
            {
                _PropertiesNamespace.Types.Add(CreateNodeInfoMatchClass());
                targetClass.Members.Add(defaultXmlField);
                targetClass.Members.Add(defaultXmlInitializerTypeConstructor);
            }

            // The output path comes from the current directory by textual replacement. For
            // example, ...\Project\bin\Debug becomes ...\Project\FormCode.Properties.cs. A
            // directory without that text is passed on unchanged.
            string SolutionPath = System.IO.Directory.GetCurrentDirectory().Replace(@"bin\Debug", "FormCode.Properties.cs");

            // The base class's GenerateOutputFile receives the whole compile unit: the imports,
            // FormCode and the Properties namespace.
            GenerateOutputFile(SolutionPath, compileUnit);
        }

        /// <summary>
        /// Emits members for one list of sibling nodes into targetClass. That is FormCode at the
        /// root, and the container class for nodes below a group. It recurses into a group's
        /// children with the container as the new target, and into a field's attributes with the
        /// same target. childTypeOptions says how the emitted XPath and accessor bodies must be
        /// built. staticConstructor and defaultXmlAdd are passed down unchanged, so every
        /// DefaultXml entry lands in the single FormCode static constructor.
        /// </summary>
        private static void ProcessNodeGroup(List<NodeInfo> nodes, CodeTypeDeclaration targetClass, CodeTypeConstructor staticConstructor, CodeMethodReferenceExpression defaultXmlAdd, ChildTypeOptions childTypeOptions)
        {
            foreach (var Node in nodes)
            {
                // Skip choice groups
                if (Node.InfoPathType == InfoPathNodeType.ChoiceGroup)
                {
                    // A choice group gets no member, and its children are never visited because
                    // the recursion below is the only way to reach them.
                    continue;
                }

                // Every group or repeating node registers its default XML under its full XPath
                // without indexes, even when its own property is excluded below. Example: a
                // repeating group at /my:root/my:rows emits DefaultXml.Add("/my:root/my:rows", its
                // default element XML).
                if (Node.IsRepeating || Node.InfoPathType == InfoPathNodeType.Group)
                {
                    var defaultXmlAddInvoke = new CodeMethodInvokeExpression(defaultXmlAdd, new CodePrimitiveExpression(Node.XPath), new CodePrimitiveExpression(Node.DefaultElementXml));
                    staticConstructor.Statements.Add(defaultXmlAddInvoke);
                }

                // Group node
                if (Node.InfoPathType == InfoPathNodeType.Group)
                {
                    if ((_PropertyGenerationOptions & PropertyGenerationOptions.ExcludeGroups) != PropertyGenerationOptions.ExcludeGroups)
                    {
                        // A repeating group is generated only when both ExcludeGroups and
                        // ExcludeRepeatingGroups are clear. A non-repeating group needs only
                        // ExcludeGroups clear.
                        if (!Node.IsRepeating || (_PropertyGenerationOptions & PropertyGenerationOptions.ExcludeRepeatingGroups) != PropertyGenerationOptions.ExcludeRepeatingGroups)
                        {
                            var xpathField = CreateXPathField(Node, childTypeOptions);
                            targetClass.Members.Add(xpathField);

                            // A repeating group's property has type
                            // RepeatingGroupCollection<NameContainer>, whose items derive from
                            // RepeatingContainerBase. A plain group's property has the container
                            // type itself. Example: local name rows gives the class rowsContainer
                            // and, when repeating, RepeatingGroupCollection<rowsContainer>.
                            var containerClass = (Node.IsRepeating) ? CreateCollectionContainerClass(Node) : CreateContainerClass(Node);
                            var containerTypeReference = (Node.IsRepeating) ? new CodeTypeReference("RepeatingGroupCollection", new CodeTypeReference(containerClass.Name)) : new CodeTypeReference(containerClass.Name);
                            var containerField = CreateBackingField(Node, containerTypeReference);
                            var containerProperty = CreateComplexProperty(Node, containerTypeReference, childTypeOptions);
                            targetClass.Members.Add(containerField);
                            targetClass.Members.Add(containerProperty);

                            // Children are found by the group's qualified Name, not by its XPath,
                            // so they come from _NodeInfo regardless of nesting depth.
                            var childrenNodes = _NodeInfo.FindAll(x => x.ParentName == Node.Name);

                            // Children of a repeating group build their XPath with the item's
                            // Index. HasRepeatingAncestor is never cleared once set, so a plain
                            // group inside a repeating one keeps the in-memory behaviour while its
                            // own children drop the index. Example: rows (repeating) > g (group) >
                            // f gives f only ParentIsGroup and HasRepeatingAncestor.
                            ChildTypeOptions childOptions = childTypeOptions | ChildTypeOptions.ParentIsGroup;
                            if (Node.IsRepeating)
                            {
                                childOptions |= ChildTypeOptions.ParentIsRepeating | ChildTypeOptions.HasRepeatingAncestor;
                            }
                            else
                            {
                                childOptions &= ~ChildTypeOptions.ParentIsRepeating;
                            }

                            // With RootOnly the container class is still emitted and typed, but it
                            // gets no members beyond its constructors.
                            if ((_PropertyGenerationOptions & PropertyGenerationOptions.RootOnly) != PropertyGenerationOptions.RootOnly)
                            {
                                ProcessNodeGroup(childrenNodes, containerClass, staticConstructor, defaultXmlAdd, childOptions);
                            }

                            // The container type is added after the recursion, so nested
                            // containers come earlier in the namespace's type list than their
                            // parents.
                            _PropertiesNamespace.Types.Add(containerClass);
                        }
                    }
                }
                else
                {
                    // Map to CLR types
                    CodeTypeReference CLRType;
                    // A custom mapping is keyed by LocalName and used as given. It is never
                    // wrapped in Nullable, even for nillable nodes.
                    if (_CustomTypeMapping.ContainsKey(Node.LocalName))
                    {
                        CLRType = new CodeTypeReference(_CustomTypeMapping[Node.LocalName]);
                    }
                    else
                    {
                        CLRType = new CodeTypeReference(FormInfo.GetCLRType(Node.XmlType).Name);

                        // Mark as nullable if applicable (and if it's not a string)
                        if (Node.IsNillable && CLRType.BaseType != "String")
                        {
                            // Example: a nillable node whose CLR type name is Int32 becomes
                            // Nullable<Int32>. String is left alone because a string can already
                            // hold null. The check compares the short Name, which is how the
                            // reference above is built.
                            CLRType = new CodeTypeReference("Nullable", CLRType);
                        }
                    }

                    // Repeating fields ignore ExcludeFields and ExcludeAttributes; only
                    // ExcludeRepeatingFields drops them. Each one gets an XPath constant, a
                    // backing field and a lazily created RepeatingElementCollection<CLRType>
                    // property, the same way a repeating group gets its collection.
                    if (Node.IsRepeating)
                    {
                        if ((_PropertyGenerationOptions & PropertyGenerationOptions.ExcludeRepeatingFields) != PropertyGenerationOptions.ExcludeRepeatingFields)
                        {
                            var repeatingFieldTypeReference = new CodeTypeReference("RepeatingElementCollection", CLRType);

                            var repeatingXPathField = CreateXPathField(Node, childTypeOptions);
                            var repeatingBackingField = CreateBackingField(Node, repeatingFieldTypeReference);
                            var repeatingProperty = CreateComplexProperty(Node, repeatingFieldTypeReference, childTypeOptions);

                            targetClass.Members.Add(repeatingXPathField);
                            targetClass.Members.Add(repeatingBackingField);
                            targetClass.Members.Add(repeatingProperty);
                        }
                    }
                    else if ((_PropertyGenerationOptions & PropertyGenerationOptions.ExcludeFields) != PropertyGenerationOptions.ExcludeFields)
                    {
                        // Attributes are kept unless ExcludeAttributes is set. Element fields
                        // always pass this test.
                        if (Node.InfoPathType != InfoPathNodeType.Attribute
                            || (_PropertyGenerationOptions & PropertyGenerationOptions.ExcludeAttributes) != PropertyGenerationOptions.ExcludeAttributes)
                        {
                            var xpathField = CreateXPathField(Node, childTypeOptions);

                            // Only under a repeating ancestor does a simple property need a
                            // backing field. Its generated getter and setter keep the value there
                            // while the container is new, and SetValues later reads that field by
                            // reflection.
                            if ((childTypeOptions & ChildTypeOptions.HasRepeatingAncestor) == ChildTypeOptions.HasRepeatingAncestor)
                            {
                                targetClass.Members.Add(CreateBackingField(Node, CLRType));
                            }

                            // The constant is added after the backing field but before the
                            // property. The order of members only affects the layout of the
                            // generated file.
                            var property = CreateSimpleProperty(Node, CLRType, childTypeOptions);
                            targetClass.Members.Add(xpathField);
                            targetClass.Members.Add(property);

                            // Add any attributes
                            if (Node.HasAttibutes)
                            {
                                // A field's attributes are emitted into the same class as the
                                // field, with IsAttribute added. This makes CreateXPathField put
                                // the owning element's name in front of the attribute step.
                                var childNodes = _NodeInfo.FindAll(x => x.ParentName == Node.Name);
                                ProcessNodeGroup(childNodes, targetClass, staticConstructor, defaultXmlAdd, childTypeOptions | ChildTypeOptions.IsAttribute);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Emits a private const string named _&lt;LocalName&gt;XPath. A root-level node gets its
        /// full XPath. A node inside a container gets only the steps below the container, which the
        /// property joins at run time to the container's _XPath.
        /// </summary>
        private static CodeMemberField CreateXPathField(NodeInfo node, ChildTypeOptions childTypeOptions)
        {
            CodeMemberField xpathField = new CodeMemberField();
            xpathField.Attributes = MemberAttributes.Private | MemberAttributes.Const;
            xpathField.Name = "_" + node.LocalName + "XPath";
            xpathField.Type = StringTypeReference;

            // If the parent is a group then this is a child container that is only meant to be used
            // within its parent container
            if ((childTypeOptions & ChildTypeOptions.ParentIsGroup) == ChildTypeOptions.ParentIsGroup)
            {
                if ((childTypeOptions & ChildTypeOptions.IsAttribute) == ChildTypeOptions.IsAttribute)
                {
                    // Example: an attribute with XPath /my:root/my:g/my:f/@my:a and ParentName
                    // my:f gets "/my:f/@my:a", because it lives in the container next to its
                    // owning field.
                    xpathField.InitExpression = new CodePrimitiveExpression(String.Format("/{0}/{1}", node.ParentName, (node.XPath.Substring(node.XPath.LastIndexOf('/') + 1))));
                }
                else
                {
                    // Substring from the last '/' keeps the slash. Example: /my:root/my:g/my:f
                    // gives "/my:f", ready to append to the container's _XPath.
                    xpathField.InitExpression = new CodePrimitiveExpression(node.XPath.Substring(node.XPath.LastIndexOf('/')));
                }
            }
            else
            {
                xpathField.InitExpression = new CodePrimitiveExpression(node.XPath);
            }

            return xpathField;
        }

        /// <summary>
        /// Private field named _&lt;LocalName&gt;. CreateSimpleProperty, CreateComplexProperty and
        /// the generated SetValues rebuild this name on their own, so all of them must use the same
        /// "_" + name rule.
        /// </summary>
        private static CodeMemberField CreateBackingField(NodeInfo node, CodeTypeReference type)
        {
            CodeMemberField backingField = new CodeMemberField();
            backingField.Attributes = MemberAttributes.Private;
            backingField.Name = "_" + node.LocalName;
            backingField.Type = type;

            return backingField;
        }

        /// <summary>
        /// Emits a public read/write property for a non-repeating field or attribute. The getter
        /// reads through NodeOperations.TryGetValue and records failure in
        /// FormCode.LastAccessFailed. The setter writes through NodeOperations.SetValue. Inside a
        /// container with a repeating ancestor, the value is held in the backing field while the
        /// container is new. The XPath expression and the context depend on where the node sits.
        /// </summary>
        private static CodeMemberProperty CreateSimpleProperty(NodeInfo node, CodeTypeReference type, ChildTypeOptions childTypeOptions)
        {
            CodeFieldReferenceExpression xPathFieldReference = new CodeFieldReferenceExpression(null, String.Format("_{0}XPath", node.LocalName));
            CodeFieldReferenceExpression backingFieldReference = new CodeFieldReferenceExpression(null, String.Format("_{0}", node.LocalName));

            CodeMemberProperty simpleProperty = new CodeMemberProperty();
            simpleProperty.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            simpleProperty.Name = node.LocalName;
            simpleProperty.HasGet = true;
            simpleProperty.HasSet = true;
            simpleProperty.Type = type;

            CodeExpression contextReference;
            // Inside a container, the inherited _Context field is used. At the root, the Context
            // property is used, which creates FormCode's context on first use.
            if ((childTypeOptions & ChildTypeOptions.ParentIsGroup) == ChildTypeOptions.ParentIsGroup)
            {
                contextReference = FormContextFieldReference;
            }
            else
            {
                contextReference = FormContextPropertyReference;
            }

            CodeExpression xpathExp;
            CodePropertyReferenceExpression indexReference = new CodePropertyReferenceExpression(null, "Index");
            // Example: _XPath /my:root/my:rows, Index 2 and the constant /my:f produce
            // String.Format("{0}[{1}]{2}", ...) = /my:root/my:rows[2]/my:f. Index is the item's
            // position, counted from one.
            if ((childTypeOptions & ChildTypeOptions.ParentIsRepeating) == ChildTypeOptions.ParentIsRepeating)
            {
                // If the parent is a repeating element then use the index in the xpath expression
                xpathExp = new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(StringTypeReference), "Format", new CodeExpression[] { new CodePrimitiveExpression("{0}[{1}]{2}"), XPathFieldReference, indexReference, xPathFieldReference});
            }
            else if ((childTypeOptions & ChildTypeOptions.ParentIsGroup) == ChildTypeOptions.ParentIsGroup)
            {
                // If the parent is a group, use the parent xpath (which is actually a complete xpath) and the constant child xpath
                xpathExp = new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(StringTypeReference), "Format", new CodeExpression[] { new CodePrimitiveExpression("{0}{1}"), XPathFieldReference, xPathFieldReference });
            }
            else
            {
                // At the root the constant already holds the full path, so it is passed as is.
                xpathExp = xPathFieldReference;
            }

            // Local variable receiving the value read from the form
            CodeVariableDeclarationStatement fieldValueVariableDeclaration = new CodeVariableDeclarationStatement(type, "Value");
            CodeVariableReferenceExpression fieldValueReference = new CodeVariableReferenceExpression(fieldValueVariableDeclaration.Name);
            CodeDirectionExpression refFieldValueReference = new CodeDirectionExpression(FieldDirection.Out, fieldValueReference);

            // TryGetValue fills the local Value through an out argument. Its bool result is not
            // returned to the caller but stored below.
            CodeMethodInvokeExpression tryGetValueInvoke = new CodeMethodInvokeExpression(NodeOperationsReference, "TryGetValue", new CodeExpression[] { contextReference, xpathExp, refFieldValueReference });

            CodePropertyReferenceExpression lastAccessFailedReference = new CodePropertyReferenceExpression(new CodeTypeReferenceExpression(TargetClassName), "LastAccessFailed");
            // Emitted as FormCode.LastAccessFailed = (false == TryGetValue(...)). The flag becomes
            // true when the read fails, so a caller can tell a failed read from a default value.
            // It is one static flag shared by every simple property, so it only describes the most
            // recent read.
            CodeAssignStatement assignAccessFailedExpression = new CodeAssignStatement(lastAccessFailedReference, new CodeBinaryOperatorExpression(new CodePrimitiveExpression(false), CodeBinaryOperatorType.ValueEquality, tryGetValueInvoke));

            CodeMethodReturnStatement returnSimpleValue = new CodeMethodReturnStatement(fieldValueReference);

            // The node's nillable flag is written into the setter as a literal when the code is
            // generated, not looked up at run time.
            CodeMethodInvokeExpression setValueInvoke = new CodeMethodInvokeExpression(NodeOperationsReference, "SetValue", new CodeExpression[] { contextReference, xpathExp, new CodePropertySetValueReferenceExpression(), new CodePrimitiveExpression(node.IsNillable) });

            // If this element has a repeating ancestor then a new element (added from within code)
            // returns the private backing field, otherwise the value is read with TryGetValue.
            // Setting always stores the value in the backing field and only changes the
            // underlying XML if this is not a new element
            if ((childTypeOptions & ChildTypeOptions.HasRepeatingAncestor) == ChildTypeOptions.HasRepeatingAncestor)
            {
                // Emitted as: if (_IsNew == true) return _field; otherwise Value is declared, read
                // through TryGetValue, flagged and returned, in the same way as the plain getter.
                CodeConditionStatement getConditionalStatement = CreateIfIsNewStatement(backingFieldReference, false);
                getConditionalStatement.FalseStatements.Add(fieldValueVariableDeclaration);
                getConditionalStatement.FalseStatements.Add(assignAccessFailedExpression);
                getConditionalStatement.FalseStatements.Add(returnSimpleValue);

                // The backing field is assigned on every set, even when bound, so the generated
                // SetValues can read it by reflection and replay it through this setter once
                // _IsNew is false.
                CodeAssignStatement assignSetBackingField = new CodeAssignStatement(backingFieldReference, new CodePropertySetValueReferenceExpression());
                CodeBinaryOperatorExpression isNewCheck = new CodeBinaryOperatorExpression(new CodeFieldReferenceExpression(null, "_IsNew"), CodeBinaryOperatorType.ValueEquality, new CodePrimitiveExpression(false));
                // The form is written only when _IsNew is false. An in-memory container has no
                // element to write to yet.
                CodeConditionStatement setConditionalStatement = new CodeConditionStatement(isNewCheck, new CodeStatement[] { });
                setConditionalStatement.TrueStatements.Add(setValueInvoke);

                simpleProperty.GetStatements.Add(getConditionalStatement);
                simpleProperty.SetStatements.Add(assignSetBackingField);
                simpleProperty.SetStatements.Add(setConditionalStatement);
            }
            else
            {
                // Plain case: every get reads the form and every set writes it, and nothing is
                // cached between calls.
                simpleProperty.GetStatements.Add(fieldValueVariableDeclaration);
                simpleProperty.GetStatements.Add(assignAccessFailedExpression);
                simpleProperty.GetStatements.Add(returnSimpleValue);
                simpleProperty.SetStatements.Add(setValueInvoke);
            }

            return simpleProperty;
        }

        /// <summary>
        /// Emits a get-only property for a group or a repeating field. It creates the container or
        /// collection object on first read, caches it in the backing field and returns the same
        /// object after that. The constructor receives the context, the bound XPath and, for
        /// repeating nodes, the DefaultXml entry used to insert new elements.
        /// </summary>
        private static CodeMemberProperty CreateComplexProperty(NodeInfo node, CodeTypeReference type, ChildTypeOptions childTypeOptions)
        {
            CodeFieldReferenceExpression xPathFieldReference = new CodeFieldReferenceExpression(null, String.Format("_{0}XPath", node.LocalName));
            CodeFieldReferenceExpression backingFieldReference = new CodeFieldReferenceExpression(null, String.Format("_{0}", node.LocalName));

            CodeExpression contextReference;
            if ((childTypeOptions & ChildTypeOptions.ParentIsGroup) == ChildTypeOptions.ParentIsGroup)
            {
                contextReference = FormContextFieldReference;
            }
            else
            {
                contextReference = FormContextPropertyReference;
            }

            CodeMemberProperty complexProperty = new CodeMemberProperty();
            complexProperty.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            complexProperty.Name = node.LocalName;
            complexProperty.HasGet = true;
            complexProperty.Type = type;

            // The path without indexes: the container's _XPath plus the constant. It matches the
            // keys registered in DefaultXml. Example: _XPath /my:root/my:rows and the constant
            // /my:items give /my:root/my:rows/my:items.
            CodeMethodInvokeExpression childXpath = new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(StringTypeReference), "Format", new CodeExpression[] { new CodePrimitiveExpression("{0}{1}"), XPathFieldReference, xPathFieldReference });

            CodeExpression valuePassedToCtor;
            CodePropertyReferenceExpression indexReference = new CodePropertyReferenceExpression(null, "Index");
            CodeIndexerExpression defaultXmlElement;
            if ((childTypeOptions & ChildTypeOptions.ParentIsRepeating) == ChildTypeOptions.ParentIsRepeating)
            {
                // If the parent is a repeating element then use the index in the xpath expression
                valuePassedToCtor = new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(StringTypeReference), "Format", new CodeExpression[] { new CodePrimitiveExpression("{0}[{1}]{2}"), XPathFieldReference, indexReference, xPathFieldReference });
                // Under a repeating parent, the object is bound to the indexed path (e.g.
                // /my:root/my:rows[2]/my:items), while the DefaultXml lookup uses childXpath,
                // which has no index.
                defaultXmlElement = new CodeIndexerExpression(DefaultXmlPropertyReference, childXpath);
            }
            else if ((childTypeOptions & ChildTypeOptions.ParentIsGroup) == ChildTypeOptions.ParentIsGroup)
            {
                // If the parent is a group, use the parent xpath (which is actually a complete xpath) and the constant child xpath
                valuePassedToCtor = childXpath;
                defaultXmlElement = new CodeIndexerExpression(DefaultXmlPropertyReference, childXpath);
            }
            else
            {
                // At the root the constant is both the bound path and the DefaultXml key, since
                // both are the node's full XPath.
                valuePassedToCtor = xPathFieldReference;
                defaultXmlElement = new CodeIndexerExpression(DefaultXmlPropertyReference, xPathFieldReference);
            }

            // Lazy creation: the object is built on the first read, while the backing field is
            // still null, and later reads return that same object.
            CodeBinaryOperatorExpression isBackingFieldNullCheck = new CodeBinaryOperatorExpression(backingFieldReference, CodeBinaryOperatorType.IdentityEquality, new CodePrimitiveExpression(null));

            CodeObjectCreateExpression objectCreateInitializer;
            if (node.IsRepeating)
            {
                // Repeating fields also receive the nillable flag
                if (node.InfoPathType == InfoPathNodeType.Group)
                {
                    // Emits new RepeatingGroupCollection<...>(context, xPath, DefaultXml[key]),
                    // matching the bound constructor of the group collection.
                    objectCreateInitializer = new CodeObjectCreateExpression(type, contextReference, valuePassedToCtor, defaultXmlElement);
                }
                else
                {
                    // Element collections take a fourth argument, the nillable flag, written as a
                    // literal and stored in the collection's _IsNillable.
                    objectCreateInitializer = new CodeObjectCreateExpression(type, contextReference, valuePassedToCtor, defaultXmlElement, new CodePrimitiveExpression(node.IsNillable));
                }
            }
            else
            {
                // Non-repeating groups use the container's (context, xPath) constructor. The
                // DefaultXml lookup built above is not used in this case.
                objectCreateInitializer = new CodeObjectCreateExpression(type, contextReference, valuePassedToCtor);
            }

            CodeAssignStatement assignBackingField = new CodeAssignStatement(backingFieldReference, objectCreateInitializer);

            // With a repeating ancestor, a new (in-memory) element gets a default object
            // instead of one bound to the form
            CodeStatement newIfStatement;
            if ((childTypeOptions & ChildTypeOptions.HasRepeatingAncestor) == ChildTypeOptions.HasRepeatingAncestor)
            {
                // new T() runs the parameterless constructor. For containers and collections it
                // passes nulls to ContainerBase, which gives an in-memory object with _IsNew set.
                CodeObjectCreateExpression defaultObjectCreateInitializer = new CodeObjectCreateExpression(type);
                CodeAssignStatement assignDefaultValue = new CodeAssignStatement(backingFieldReference, defaultObjectCreateInitializer);

                CodeBinaryOperatorExpression isReadNew = new CodeBinaryOperatorExpression(new CodeFieldReferenceExpression(null, "_IsNew"), CodeBinaryOperatorType.ValueEquality, new CodePrimitiveExpression(true));
                newIfStatement = new CodeConditionStatement(isReadNew, new CodeStatement[] { });
                ((CodeConditionStatement)newIfStatement).TrueStatements.Add(assignDefaultValue);
                ((CodeConditionStatement)newIfStatement).FalseStatements.Add(assignBackingField);
            }
            else
            {
                newIfStatement = assignBackingField;
            }

            // Emitted as if (_field == null) followed by either the plain assignment or the _IsNew
            // choice, so an existing object is never replaced.
            CodeConditionStatement conditionalAssignBackingField = new CodeConditionStatement(isBackingFieldNullCheck, newIfStatement);

            CodeMethodReturnStatement returnBackingField = new CodeMethodReturnStatement(backingFieldReference);

            complexProperty.GetStatements.Add(conditionalAssignBackingField);
            complexProperty.GetStatements.Add(returnBackingField);

            return complexProperty;
        }

        /// <summary>
        /// Container for one non-repeating group. It derives from ContainerBase, and
        /// ProcessNodeGroup later adds the group's XPath constants, fields and properties.
        /// </summary>
        private static CodeTypeDeclaration CreateContainerClass(NodeInfo node)
        {
            CodeTypeDeclaration containerClass = new CodeTypeDeclaration(node.LocalName + "Container");
            containerClass.IsClass = true;
            containerClass.BaseTypes.Add(new CodeTypeReference("ContainerBase"));

            // The parameterless constructor passes (null, null), so ContainerBase sets _IsNew. The
            // object then keeps values only in backing fields until SetValues binds it to the
            // form.
            CodeConstructor defaultConstructor = new CodeConstructor();
            defaultConstructor.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            defaultConstructor.BaseConstructorArgs.Add(new CodePrimitiveExpression(null));
            defaultConstructor.BaseConstructorArgs.Add(new CodePrimitiveExpression(null));

            // The bound constructor passes the context and the full XPath of the group element.
            CodeConstructor constructor = new CodeConstructor();
            constructor.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            constructor.Parameters.Add(FormParameterDeclaration);
            constructor.Parameters.Add(XPathParameterDeclaration);
            constructor.BaseConstructorArgs.Add(FormArgumentReference);
            constructor.BaseConstructorArgs.Add(XPathArgumentReference);

            containerClass.Members.Add(defaultConstructor);
            containerClass.Members.Add(constructor);

            return containerClass;
        }

        /// <summary>
        /// Item class for a repeating group. It derives from RepeatingContainerBase, so each
        /// instance also carries its position in the collection.
        /// </summary>
        private static CodeTypeDeclaration CreateCollectionContainerClass(NodeInfo node)
        {
            CodeTypeDeclaration containerClass = new CodeTypeDeclaration(node.LocalName + "Container");
            containerClass.IsClass = true;
            containerClass.BaseTypes.Add(new CodeTypeReference("RepeatingContainerBase"));

            // The parameterless constructor passes (null, null, 0). With a null context the
            // instance is in memory, and index 0 stays until SetValues assigns the real position.
            CodeConstructor defaultConstructor = new CodeConstructor();
            defaultConstructor.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            defaultConstructor.BaseConstructorArgs.Add(new CodePrimitiveExpression(null));
            defaultConstructor.BaseConstructorArgs.Add(new CodePrimitiveExpression(null));
            defaultConstructor.BaseConstructorArgs.Add(new CodePrimitiveExpression(0));

            // The (context, xPath, index) signature is the one that Activator.CreateInstance in
            // the group collection's indexer calls, so both must keep the same parameter order.
            CodeConstructor constructor = new CodeConstructor();
            constructor.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            constructor.Parameters.Add(FormParameterDeclaration);
            constructor.Parameters.Add(XPathParameterDeclaration);
            constructor.Parameters.Add(IndexParameterDeclaration);
            constructor.BaseConstructorArgs.Add(FormArgumentReference);
            constructor.BaseConstructorArgs.Add(XPathArgumentReference);
            constructor.BaseConstructorArgs.Add(IndexArgumentReference);

            containerClass.Members.Add(defaultConstructor);
            containerClass.Members.Add(constructor);

            return containerClass;
        }

        /// <summary>
        /// Emits a generic collection class over type parameter T that implements IList&lt;T&gt;.
        /// The isGroup flag picks RepeatingGroupCollection, whose items are containers, or
        /// RepeatingElementCollection, whose items are field values. Each member first checks
        /// _IsNew and then works on _InternalList. Otherwise it works on the form's elements at
        /// _XPath, with positions counted from one.
        /// </summary>
        private static CodeTypeDeclaration CreateGenericCollectionClass(bool isGroup)
        {
            CodeTypeDeclaration collectionClass = new CodeTypeDeclaration();

            if (isGroup)
            {
                collectionClass.Name = "RepeatingGroupCollection";
            }
            else
            {
                collectionClass.Name = "RepeatingElementCollection";
            }

            collectionClass.IsClass = true;
            // ContainerBase supplies _Context, _XPath, _IsNew, the RemoveIndexesFromXPath helpers
            // and the virtual SetValues that this collection overrides.
            collectionClass.BaseTypes.Add(new CodeTypeReference("ContainerBase"));
            collectionClass.BaseTypes.Add(new CodeTypeReference("IList", new CodeTypeReference[] { GenericTypeReference }));
            collectionClass.TypeParameters.Add(new CodeTypeParameter("T"));

            CodeMemberField newElementField = new CodeMemberField(StringTypeReference, "_NewElement");
            newElementField.Attributes = MemberAttributes.Private;
            CodeFieldReferenceExpression newElementFieldReference = new CodeFieldReferenceExpression(null, newElementField.Name);

            var listTypeReference = new CodeTypeReference("List", new CodeTypeReference[] { GenericTypeReference });
            // _InternalList holds the items while the collection is in memory. The list is
            // zero-based, while the public members use positions from one like XPath, which is why
            // index - 1 appears throughout.
            CodeMemberField internalListField = new CodeMemberField(listTypeReference, "_InternalList");

            newElementField.Attributes = MemberAttributes.Private;

            // The parameterless constructor creates an in-memory collection: it passes nulls to
            // the base, sets _IsNew and creates the internal list.
            CodeConstructor defaultConstructor = new CodeConstructor();
            defaultConstructor.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            defaultConstructor.BaseConstructorArgs.Add(new CodePrimitiveExpression(null));
            defaultConstructor.BaseConstructorArgs.Add(new CodePrimitiveExpression(null));

            CodeAssignStatement defaultIsNewAssignmentExpression = new CodeAssignStatement(new CodeFieldReferenceExpression(null, "_IsNew"), new CodePrimitiveExpression(true));
            CodeAssignStatement defaultInitializeInternalList = new CodeAssignStatement(InternalListFieldReference, new CodeObjectCreateExpression(new CodeTypeReference("List", GenericTypeReference)));
            defaultConstructor.Statements.Add(defaultIsNewAssignmentExpression);
            defaultConstructor.Statements.Add(defaultInitializeInternalList);

            // The bound constructor stores the default element XML that the complex property takes
            // from DefaultXml and marks the collection as bound.
            CodeConstructor constructor = new CodeConstructor();
            constructor.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            constructor.Parameters.Add(FormParameterDeclaration);
            constructor.Parameters.Add(XPathParameterDeclaration);
            constructor.Parameters.Add(new CodeParameterDeclarationExpression(StringTypeReference, "newElement"));
            constructor.BaseConstructorArgs.Add(FormArgumentReference);
            constructor.BaseConstructorArgs.Add(XPathArgumentReference);

            CodeAssignStatement isNewAssignmentExpression = new CodeAssignStatement(new CodeFieldReferenceExpression(null, "_IsNew"), new CodePrimitiveExpression(false));
            constructor.Statements.Add(isNewAssignmentExpression);
            constructor.Statements.Add(new CodeAssignStatement(newElementFieldReference, new CodeArgumentReferenceExpression("newElement")));

            // Only element collections take and store the nillable flag. Their indexer passes it
            // to NodeOperations.SetValue when writing an item.
            if (!isGroup)
            {
                constructor.Parameters.Add(new CodeParameterDeclarationExpression(BooleanTypeReference, "isNillable"));
                constructor.Statements.Add(new CodeAssignStatement(new CodeFieldReferenceExpression(null, "_IsNillable"), new CodeArgumentReferenceExpression("isNillable")));
            }

            collectionClass.Members.Add(newElementField);
            collectionClass.Members.Add(internalListField);
            collectionClass.Members.Add(defaultConstructor);
            collectionClass.Members.Add(constructor);

            // Add collection methods
            collectionClass.Members.Add(CreateInsertFirstElementMethod());
            collectionClass.Members.Add(CreateInsertMethod());
            collectionClass.Members.Add(CreateRemoveAtMethod());
            collectionClass.Members.Add(CreateTryRemoveAtMethod());
            collectionClass.Members.Add(CreateAddMethod());
            collectionClass.Members.Add(CreateInternalAddMethod());
            collectionClass.Members.Add(CreateClearMethod());
            collectionClass.Members.Add(CreateClearOverloadMethod());
            collectionClass.Members.Add(CreateCopyToMethod());
            collectionClass.Members.Add(CreateRemoveMethod());
            collectionClass.Members.Add(CreateCountProperty());
            collectionClass.Members.Add(CreateIsReadOnlyProperty());
            collectionClass.Members.Add(CreateGetEnumeratorMethod());
            collectionClass.Members.Add(CreateGetEnumeratorTMethod());

            // Group collections build items as container objects through Activator and locate an
            // item by its Index. Element collections read and write plain values and locate items
            // by Equals.
            if (isGroup)
            {
                collectionClass.Members.Add(CreateContainerAddEmptyMethod());
                collectionClass.Members.Add(CreateContainerCollectionIndexer());
                collectionClass.Members.Add(CreateContainerIndexOfMethod());
                collectionClass.Members.Add(CreateContainerContainsMethod());
                collectionClass.Members.Add(CreateFindAllPredicateMethod());
                collectionClass.Members.Add(CreateFindAllStringMethod());
                collectionClass.Members.Add(CreateFindNavigatorMethod());
                collectionClass.Members.Add(CreateFindPredicateMethod());
                collectionClass.Members.Add(CreateFindStringMethod());
            }
            else
            {
                collectionClass.Members.Add(CreateAddEmptyMethod());
                collectionClass.Members.Add(CreateIsNillableField());
                collectionClass.Members.Add(CreateCollectionIndexer());
                collectionClass.Members.Add(CreateIndexOfMethod());
                collectionClass.Members.Add(CreateContainsMethod());
            }

            // Methods used internally
            collectionClass.Members.Add(CreateCollectionSetValuesMethod());
            // The SetValues override and ThrowIfOutOfRange are emitted for both kinds.
            collectionClass.Members.Add(CreateThrowIfOutOfRangeMethod());

            return collectionClass;
        }

        /// <summary>
        /// Emits NodeOperations.GetNavigator(_Context, path). The generated code compares the
        /// result with null before using it to insert or delete.
        /// </summary>
        private static CodeMethodInvokeExpression CreateInvokeNavigatorExpression(CodeExpression xPathExpression)
        {
            return new CodeMethodInvokeExpression(NodeOperationsReference, "GetNavigator", FormContextFieldReference, xPathExpression);
        }

        /// <summary>
        /// Emits String.Format("{0}[{1}]", _XPath, index). Example: _XPath /my:root/my:rows with
        /// index 3 gives /my:root/my:rows[3].
        /// </summary>
        private static CodeMethodInvokeExpression CreateInvokeStringFormatExpression(CodeExpression indexExpression)
        {
            return new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(StringTypeReference), "Format", new CodeExpression[] { new CodePrimitiveExpression("{0}[{1}]"), XPathFieldReference, indexExpression });
        }

        /// <summary>
        /// Emits if (_IsNew == true) { ... }. With isVoidReturn the expression runs as a statement
        /// followed by return; otherwise its value is returned. Every collection member uses it
        /// first, so an in-memory collection never reaches the form code that follows.
        /// </summary>
        private static CodeConditionStatement CreateIfIsNewStatement(CodeExpression expression, bool isVoidReturn)
        {
            CodeBinaryOperatorExpression isNewExpression = new CodeBinaryOperatorExpression(new CodeFieldReferenceExpression(null, "_IsNew"), CodeBinaryOperatorType.ValueEquality, new CodePrimitiveExpression(true));
            CodeConditionStatement ifIsNewStatement = new CodeConditionStatement(isNewExpression);
            
            if (isVoidReturn)
            {
                ifIsNewStatement.TrueStatements.Add(expression);
                ifIsNewStatement.TrueStatements.Add(new CodeMethodReturnStatement());
            }
            else
            {
                ifIsNewStatement.TrueStatements.Add(new CodeMethodReturnStatement(expression));
            }

            return ifIsNewStatement;
        }

        /// <summary>
        /// Overload for a whole statement such as an assignment. The statement runs and the method
        /// returns when _IsNew is true.
        /// </summary>
        private static CodeConditionStatement CreateIfIsNewStatement(CodeStatement statement)
        {
            CodeBinaryOperatorExpression isNewExpression = new CodeBinaryOperatorExpression(new CodeFieldReferenceExpression(null, "_IsNew"), CodeBinaryOperatorType.ValueEquality, new CodePrimitiveExpression(true));
            
            return new CodeConditionStatement(isNewExpression)
            {
                TrueStatements = { statement, new CodeMethodReturnStatement() }
            };
        }

        /// <summary>
        /// Emits NodeInfoMatch, which holds a search term and exposes predicates for
        /// List&lt;NodeInfo&gt;.Find. It compares the term with a node's Name or with its XPath.
        /// InsertFirstElement uses it to locate nodes in the schema list.
        /// </summary>
        private static CodeTypeDeclaration CreateNodeInfoMatchClass()
        {
            CodeTypeDeclaration finderClass = new CodeTypeDeclaration("NodeInfoMatch");
            finderClass.Attributes = MemberAttributes.FamilyAndAssembly;

            CodeMemberField searchTermField = new CodeMemberField(StringTypeReference, "_SearchTerm");
            CodeFieldReferenceExpression searchTermFieldReference = new CodeFieldReferenceExpression(null, searchTermField.Name);
            CodeConstructor constructor = new CodeConstructor();
            constructor.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            CodeParameterDeclarationExpression searchTermParameter = new CodeParameterDeclarationExpression(StringTypeReference, "searchTerm");
            CodeArgumentReferenceExpression searchTermArgumentReference = new CodeArgumentReferenceExpression(searchTermParameter.Name);
            CodeAssignStatement searchTermAssignmentExpression = new CodeAssignStatement(searchTermFieldReference, searchTermArgumentReference);

            constructor.Parameters.Add(searchTermParameter);
            constructor.Statements.Add(searchTermAssignmentExpression);

            // Both match methods compare by string equality with the stored term, so the term must
            // match exactly, with prefix and without indexes.
            CodeMemberMethod nameMatchMethod = new CodeMemberMethod();
            nameMatchMethod.Name = "NodeInfoMatchName";
            nameMatchMethod.Attributes = MemberAttributes.Private | MemberAttributes.Final;
            nameMatchMethod.ReturnType = BooleanTypeReference;

            CodeParameterDeclarationExpression nodeParam = new CodeParameterDeclarationExpression(NodeInfoTypeReference, "node");
            CodeArgumentReferenceExpression nodeArgRef = new CodeArgumentReferenceExpression(nodeParam.Name);
            nameMatchMethod.Parameters.Add(nodeParam);

            CodePropertyReferenceExpression nodeNameRef = new CodePropertyReferenceExpression(nodeArgRef, "Name");
            CodeBinaryOperatorExpression nameComparison = new CodeBinaryOperatorExpression(nodeNameRef, CodeBinaryOperatorType.ValueEquality, searchTermFieldReference);
            CodeMethodReturnStatement nameMethodReturnStatement = new CodeMethodReturnStatement(nameComparison);

            nameMatchMethod.Statements.Add(nameMethodReturnStatement);

            CodeMethodReferenceExpression nameMatchMethodRef = new CodeMethodReferenceExpression(null, nameMatchMethod.Name);

            CodeMemberMethod xpathMatchMethod = new CodeMemberMethod();
            xpathMatchMethod.Name = "NodeInfoMatchXPath";
            xpathMatchMethod.Attributes = MemberAttributes.Private | MemberAttributes.Final;
            xpathMatchMethod.ReturnType = BooleanTypeReference;
            xpathMatchMethod.Parameters.Add(nodeParam);

            CodePropertyReferenceExpression xpathNameRef = new CodePropertyReferenceExpression(nodeArgRef, "XPath");
            CodeBinaryOperatorExpression xpathComparison = new CodeBinaryOperatorExpression(xpathNameRef, CodeBinaryOperatorType.ValueEquality, searchTermFieldReference);
            CodeMethodReturnStatement xpathMethodReturnStatement = new CodeMethodReturnStatement(xpathComparison);

            xpathMatchMethod.Statements.Add(xpathMethodReturnStatement);

            CodeMethodReferenceExpression xpathMatchMethodRef = new CodeMethodReferenceExpression(null, xpathMatchMethod.Name);

            // The properties return the method groups as Predicate<NodeInfo>. A caller writes
            // Nodes.Find(new NodeInfoMatch(term).MatchXPath).
            CodeMemberProperty nameMatchProperty = new CodeMemberProperty();
            nameMatchProperty.Name = "MatchName";
            nameMatchProperty.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            nameMatchProperty.Type = new CodeTypeReference(typeof(Predicate<NodeInfo>).Name, NodeInfoTypeReference);
            nameMatchProperty.HasGet = true;
            nameMatchProperty.HasSet = false;
            nameMatchProperty.GetStatements.Add(new CodeMethodReturnStatement(nameMatchMethodRef));

            CodeMemberProperty xpathMatchProperty = new CodeMemberProperty();
            xpathMatchProperty.Name = "MatchXPath";
            xpathMatchProperty.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            xpathMatchProperty.Type = new CodeTypeReference(typeof(Predicate<NodeInfo>).Name, NodeInfoTypeReference);
            xpathMatchProperty.HasGet = true;
            xpathMatchProperty.HasSet = false;
            xpathMatchProperty.GetStatements.Add(new CodeMethodReturnStatement(xpathMatchMethodRef));

            finderClass.Members.Add(searchTermField);
            finderClass.Members.Add(constructor);
            finderClass.Members.Add(nameMatchMethod);
            finderClass.Members.Add(xpathMatchMethod);
            finderClass.Members.Add(nameMatchProperty);
            finderClass.Members.Add(xpathMatchProperty);

            return finderClass;
        }

        /// <summary>
        /// Emits InsertFirstElement(xPath, newElement), used when a collection has no elements yet.
        /// It looks up the schema nodes under the parent element and walks backwards through the
        /// previous siblings. It inserts after the first sibling that exists in the form. If none
        /// exists, it prepends to the parent, and if the parent is also missing it inserts the
        /// parent's default XML instead.
        /// </summary>
        private static CodeMemberMethod CreateInsertFirstElementMethod()
        {
            CodeMemberMethod insertFirstElementMethod = new CodeMemberMethod();
            insertFirstElementMethod.Attributes = MemberAttributes.Private | MemberAttributes.Final;
            insertFirstElementMethod.Name = "InsertFirstElement";
            insertFirstElementMethod.Parameters.Add(XPathParameterDeclaration);
            insertFirstElementMethod.Parameters.Add(new CodeParameterDeclarationExpression(StringTypeReference, "newElement"));

            CodeArgumentReferenceExpression newElementFieldRef = new CodeArgumentReferenceExpression("newElement");

            // Emits ParentXPath = xPath.Remove(xPath.LastIndexOf('/')). Example:
            // /my:root/my:g/my:rows gives /my:root/my:g.
            CodeMethodInvokeExpression parentXpathIndexOf = new CodeMethodInvokeExpression(XPathArgumentReference, "LastIndexOf", new CodeExpression[] { new CodePrimitiveExpression('/') });
            CodeMethodInvokeExpression parentXpath = new CodeMethodInvokeExpression(XPathArgumentReference, "Remove", new CodeExpression[] { parentXpathIndexOf });
            CodeVariableDeclarationStatement parentXpathVariable = new CodeVariableDeclarationStatement(StringTypeReference, "ParentXPath", parentXpath);
            CodeVariableReferenceExpression parentXpathVariableRef = new CodeVariableReferenceExpression(parentXpathVariable.Name);

            // ParentName is the text after the last ':' of the parent path, with indexes removed.
            // Example: /my:root/my:g gives g.
            CodeMethodInvokeExpression nameStartIndex = new CodeMethodInvokeExpression(parentXpathVariableRef, "LastIndexOf", new CodeExpression[] { new CodePrimitiveExpression(':') });
            CodeMethodInvokeExpression name = new CodeMethodInvokeExpression(parentXpathVariableRef, "Substring", new CodeExpression[] { new CodeBinaryOperatorExpression(nameStartIndex, CodeBinaryOperatorType.Add, new CodePrimitiveExpression(1)) });
            CodeMethodInvokeExpression fixedXpath = new CodeMethodInvokeExpression(null, "RemoveIndexesFromXPath", new CodeExpression[] { name });
            CodeVariableDeclarationStatement parentNameVariable = new CodeVariableDeclarationStatement(StringTypeReference, "ParentName", fixedXpath);
            CodeVariableReferenceExpression parentNameVariableRef = new CodeVariableReferenceExpression(parentNameVariable.Name);

            // Emits FormInfo.GetAllNodeInfo((FormContext)_Context, ParentName). The cast requires
            // _Context to be a FormContext at run time.
            CodeMethodInvokeExpression getNodeInfo = new CodeMethodInvokeExpression(new CodeTypeReferenceExpression("FormInfo"), "GetAllNodeInfo", new CodeCastExpression(new CodeTypeReference(typeof(FormContext).Name), FormContextFieldReference), parentNameVariableRef);
            var nodeInfoList = new CodeTypeReference(typeof(List<NodeInfo>).Name, NodeInfoTypeReference);
            CodeVariableDeclarationStatement nodesStatement = new CodeVariableDeclarationStatement(nodeInfoList, "Nodes", getNodeInfo);
            CodeVariableReferenceExpression nodesStatementRef = new CodeVariableReferenceExpression(nodesStatement.Name);
            
            // The current node is found by its XPath without indexes, because NodeInfo paths hold
            // no positions.
            CodeMethodInvokeExpression currentNodeXpath = new CodeMethodInvokeExpression(null, "RemoveIndexesFromXPath", new CodeExpression[] { XPathArgumentReference });
            CodeObjectCreateExpression xpathMatchNodeInfo = new CodeObjectCreateExpression(new CodeTypeReference("NodeInfoMatch"), currentNodeXpath);
            CodePropertyReferenceExpression xpathMatch = new CodePropertyReferenceExpression(xpathMatchNodeInfo, "MatchXPath");
            CodeMethodInvokeExpression findNode = new CodeMethodInvokeExpression(nodesStatementRef, "Find", xpathMatch);
            CodeVariableDeclarationStatement currentNodeVariable = new CodeVariableDeclarationStatement(NodeInfoTypeReference, "CurrentNode", findNode);
            CodeVariableReferenceExpression currentNodeVariableRef = new CodeVariableReferenceExpression(currentNodeVariable.Name);

            // PreviousSiblingName names the schema sibling before the current node. Each pass
            // moves CurrentNode back one sibling through MatchName.
            CodePropertyReferenceExpression previousSibling = new CodePropertyReferenceExpression(currentNodeVariableRef, "PreviousSiblingName");
            CodeObjectCreateExpression nodeInfoMatch = new CodeObjectCreateExpression(new CodeTypeReference("NodeInfoMatch"), previousSibling);
            CodePropertyReferenceExpression findPredicate = new CodePropertyReferenceExpression(nodeInfoMatch, "MatchName");
            CodeMethodInvokeExpression previousSiblingNode = new CodeMethodInvokeExpression(nodesStatementRef, "Find", findPredicate);
            CodeAssignStatement assignPreviousSibling = new CodeAssignStatement(currentNodeVariableRef, previousSiblingNode);

            CodePropertyReferenceExpression currentNodeName = new CodePropertyReferenceExpression(currentNodeVariableRef, "Name");
            // Builds the sibling's path under the parent. Example: ParentXPath /my:root/my:g and
            // name my:a give /my:root/my:g/my:a.
            var currentSiblingXPathVariable = new CodeVariableDeclarationStatement(StringTypeReference, "XPath", new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(StringTypeReference), "Format", new CodePrimitiveExpression("{0}/{1}"), parentXpathVariableRef, currentNodeName));
            CodeVariableReferenceExpression currentSiblingXPathVariableRef = new CodeVariableReferenceExpression(currentSiblingXPathVariable.Name);

            // A repeating sibling can occur many times. The insert must follow its last
            // occurrence, so the path is given a [last()] predicate.
            CodePropertyReferenceExpression currentNodeRepeating = new CodePropertyReferenceExpression(currentNodeVariableRef, "IsRepeating");
            CodeBinaryOperatorExpression currentNodeRepeatingCheck = new CodeBinaryOperatorExpression(currentNodeRepeating, CodeBinaryOperatorType.ValueEquality, new CodePrimitiveExpression(true));

            // Grab the last occurence of the node using the last() xpath function
            CodeBinaryOperatorExpression lastIndex = new CodeBinaryOperatorExpression(currentSiblingXPathVariableRef, CodeBinaryOperatorType.Add, new CodePrimitiveExpression("[last()]"));
            CodeAssignStatement assignLastIndex = new CodeAssignStatement(currentSiblingXPathVariableRef, lastIndex);
            CodeConditionStatement repeatingChildCount = new CodeConditionStatement(currentNodeRepeatingCheck, new CodeStatement[] { assignLastIndex });

            // The sibling is looked up in the form. If it is present, the new element goes right
            // after it and the method returns, which ends the walk.
            CodeVariableDeclarationStatement siblingNodeVariable = new CodeVariableDeclarationStatement(XPathNavigatorTypeReference, "SiblingNode", CreateInvokeNavigatorExpression(currentSiblingXPathVariableRef));
            CodeVariableReferenceExpression siblingNodeVariableRef = new CodeVariableReferenceExpression(siblingNodeVariable.Name);
            CodeBinaryOperatorExpression siblingNodeIsNotNullCheck = new CodeBinaryOperatorExpression(siblingNodeVariableRef, CodeBinaryOperatorType.IdentityInequality, new CodePrimitiveExpression(null));
            CodeMethodInvokeExpression insertElementAfterSibling = new CodeMethodInvokeExpression(siblingNodeVariableRef, "InsertAfter", newElementFieldRef);
            CodeConditionStatement insertConditionalStatement = new CodeConditionStatement(siblingNodeIsNotNullCheck, new CodeStatement[] { new CodeExpressionStatement(insertElementAfterSibling), new CodeMethodReturnStatement() });

            // Empty init and increment snippets make the generator write for (; test; ), a while
            // loop whose test is set further down.
            CodeIterationStatement forLoopStatement = new CodeIterationStatement();
            forLoopStatement.InitStatement = new CodeSnippetStatement();
            forLoopStatement.TestExpression = new CodeSnippetExpression();
            forLoopStatement.IncrementStatement = new CodeSnippetStatement();

            forLoopStatement.Statements.Add(assignPreviousSibling);
            forLoopStatement.Statements.Add(currentSiblingXPathVariable);
            forLoopStatement.Statements.Add(repeatingChildCount);
            forLoopStatement.Statements.Add(siblingNodeVariable);
            forLoopStatement.Statements.Add(insertConditionalStatement);

            // Reached when no earlier sibling exists in the form: the parent element is looked up
            // so the new element can become its first child.
            CodeVariableDeclarationStatement parentNodeVariable = new CodeVariableDeclarationStatement(XPathNavigatorTypeReference, "ParentNode", CreateInvokeNavigatorExpression(parentXpathVariableRef));
            CodeVariableReferenceExpression parentNodeVariableRef = new CodeVariableReferenceExpression(parentNodeVariable.Name);
            CodeBinaryOperatorExpression parentNodeIsNotNullCheck = new CodeBinaryOperatorExpression(parentNodeVariableRef, CodeBinaryOperatorType.IdentityInequality, new CodePrimitiveExpression(null));
            CodeMethodInvokeExpression prependSiblingWithChild = new CodeMethodInvokeExpression(parentNodeVariableRef, "PrependChild", newElementFieldRef);
            // If the parent itself is missing, the method calls itself with the parent's path and
            // its DefaultXml entry, so the parent is inserted by the same sibling search one level
            // up.
            CodeMethodInvokeExpression insertFirstChild = new CodeMethodInvokeExpression(null, "InsertFirstElement", new CodeExpression[] { parentXpathVariableRef, new CodeIndexerExpression(DefaultXmlPropertyReference, new CodeExpression[] { parentXpathVariableRef }) });
            CodeConditionStatement insertFirstChildCheck = new CodeConditionStatement(parentNodeIsNotNullCheck, new CodeStatement[] { new CodeExpressionStatement(prependSiblingWithChild) }, new CodeStatement[] { new CodeExpressionStatement(insertFirstChild) });

            // Emitted as String.IsNullOrEmpty(CurrentNode.PreviousSiblingName) == false and
            // evaluated again on each pass, because CurrentNode changes inside the loop.
            CodeMethodInvokeExpression isNullOrEmptyCheck = new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(StringTypeReference), "IsNullOrEmpty", new CodeExpression[] { previousSibling });
            CodeBinaryOperatorExpression noPreviousSiblingCheck = new CodeBinaryOperatorExpression(isNullOrEmptyCheck, CodeBinaryOperatorType.ValueEquality, new CodePrimitiveExpression(false));

            // The walk stops at the first sibling: when no earlier sibling is in the form, the element goes first
            forLoopStatement.TestExpression = noPreviousSiblingCheck;
            // With a previous sibling, the loop runs first and the parent fallback follows it.
            // Without one, only the parent fallback runs.
            CodeConditionStatement findSiblingInNavigatorStatement = new CodeConditionStatement(noPreviousSiblingCheck, new CodeStatement[] { forLoopStatement, parentNodeVariable, insertFirstChildCheck }, new CodeStatement[] { parentNodeVariable, insertFirstChildCheck });

            // The order matters: ParentXPath feeds ParentName, that feeds the node list, and the
            // list feeds CurrentNode, all before the search.
            insertFirstElementMethod.Statements.Add(parentXpathVariable);
            insertFirstElementMethod.Statements.Add(parentNameVariable);
            insertFirstElementMethod.Statements.Add(nodesStatement);
            insertFirstElementMethod.Statements.Add(currentNodeVariable);
            insertFirstElementMethod.Statements.Add(findSiblingInNavigatorStatement);

            return insertFirstElementMethod;
        }

        /// <summary>
        /// Emits the SetValues(context, xPath) override that binds an in-memory collection to the
        /// form. It stores the context and path, marks the collection bound, loads the default
        /// element XML, clears the form's existing elements, and re-adds each item from
        /// _InternalList through Add.
        /// </summary>
        private static CodeMemberMethod CreateCollectionSetValuesMethod()
        {
            CodeMemberMethod setValuesMethod = new CodeMemberMethod();
            setValuesMethod.Name = "SetValues";
            setValuesMethod.Attributes = MemberAttributes.Public | MemberAttributes.Override;
            setValuesMethod.Parameters.Add(FormParameterDeclaration);
            setValuesMethod.Parameters.Add(XPathParameterDeclaration);

            // Default xml of the element, looked up by the xpath without indexes
            CodeMethodInvokeExpression removeIndexes = new CodeMethodInvokeExpression(null, "RemoveIndexesFromXPath", new CodeExpression[] { XPathFieldReference });
            // The DefaultXml key drops every index. Example: /my:root/my:rows[2]/my:items gives
            // /my:root/my:rows/my:items.
            CodeIndexerExpression defaultXmlForXpath = new CodeIndexerExpression(DefaultXmlPropertyReference, new CodeExpression[] { removeIndexes });

            // _IsNew is set to false before Clear and Add are called. This makes Clear empty the
            // form table instead of _InternalList, so the loop still finds the items to copy and
            // Add writes them into the form.
            CodeAssignStatement defaultFormContextAssignment = new CodeAssignStatement(FormContextFieldReference, FormArgumentReference);
            CodeAssignStatement defaultXPathAssignment = new CodeAssignStatement(XPathFieldReference, XPathArgumentReference);
            CodeAssignStatement defaultIsNewAssignmentExpression = new CodeAssignStatement(new CodeFieldReferenceExpression(null, "_IsNew"), new CodePrimitiveExpression(false));
            CodeAssignStatement storeDefaultFieldValue = new CodeAssignStatement(NewElementFieldReference, defaultXmlForXpath );
            CodeMethodInvokeExpression clearMethodInvoke = new CodeMethodInvokeExpression(new CodeThisReferenceExpression(), "Clear");

            // Emits for (int i = 0; i < _InternalList.Count; i++) this.Add(_InternalList[i]). Each
            // Add appends a default element and then writes the item into it.
            CodeVariableDeclarationStatement iLoopVariable = new CodeVariableDeclarationStatement(IntegerTypeReference, "i", new CodePrimitiveExpression(0));
            CodeVariableReferenceExpression iLoopVariableReference = new CodeVariableReferenceExpression(iLoopVariable.Name);
            CodePropertyReferenceExpression internalListCount = new CodePropertyReferenceExpression(InternalListFieldReference, "Count");
            CodeBinaryOperatorExpression iLoopCheckExpression = new CodeBinaryOperatorExpression(iLoopVariableReference, CodeBinaryOperatorType.LessThan, internalListCount);
            CodeAssignStatement iLoopIncrement = new CodeAssignStatement(iLoopVariableReference, new CodeBinaryOperatorExpression(iLoopVariableReference, CodeBinaryOperatorType.Add, new CodePrimitiveExpression(1)));
            CodeIndexerExpression modifiedItemAtIndex = new CodeIndexerExpression(InternalListFieldReference, iLoopVariableReference);
            CodeMethodInvokeExpression addElementReference = new CodeMethodInvokeExpression(new CodeThisReferenceExpression(), "Add", modifiedItemAtIndex);
            CodeIterationStatement copyNewElementStatement = new CodeIterationStatement(iLoopVariable, iLoopCheckExpression, iLoopIncrement);
            copyNewElementStatement.Statements.Add(addElementReference);
            
            setValuesMethod.Statements.Add(defaultFormContextAssignment);
            setValuesMethod.Statements.Add(defaultXPathAssignment);
            setValuesMethod.Statements.Add(defaultIsNewAssignmentExpression);
            setValuesMethod.Statements.Add(storeDefaultFieldValue);
            setValuesMethod.Statements.Add(clearMethodInvoke);
            setValuesMethod.Statements.Add(copyNewElementStatement);

            return setValuesMethod;
        }

        /// <summary>
        /// Emits ThrowIfOutOfRange(index), which accepts positions 1 to Count. Example: with Count
        /// 3, index 0 or 4 throws ArgumentOutOfRangeException, while 1 to 3 pass. With Count 0
        /// every index throws.
        /// </summary>
        private static CodeMemberMethod CreateThrowIfOutOfRangeMethod()
        {
            CodeMemberMethod outOfRangeMethod = new CodeMemberMethod();
            outOfRangeMethod.Name = "ThrowIfOutOfRange";
            outOfRangeMethod.Attributes = MemberAttributes.Private;
            outOfRangeMethod.Parameters.Add(IndexParameterDeclaration);

            // this.Count is evaluated on each call, so it follows the current number of form
            // elements.
            CodeBinaryOperatorExpression indexGreaterThanCountCheck = new CodeBinaryOperatorExpression(IndexArgumentReference, CodeBinaryOperatorType.GreaterThan, CountPropertyReference);
            CodeBinaryOperatorExpression indexLessThanOneCheck = new CodeBinaryOperatorExpression(IndexArgumentReference, CodeBinaryOperatorType.LessThan, new CodePrimitiveExpression(1));
            CodeBinaryOperatorExpression indexIsOutOfBounds = new CodeBinaryOperatorExpression(indexGreaterThanCountCheck, CodeBinaryOperatorType.BooleanOr, indexLessThanOneCheck);

            CodeThrowExceptionStatement throwException = new CodeThrowExceptionStatement(new CodeObjectCreateExpression(new CodeTypeReference(typeof(ArgumentOutOfRangeException))) { Parameters = { new CodePrimitiveExpression("Index must be within the bounds of the List.") } });
            CodeConditionStatement throwConditional = new CodeConditionStatement(indexIsOutOfBounds);
            throwConditional.TrueStatements.Add(throwException);

            outOfRangeMethod.Statements.Add(throwConditional);

            return outOfRangeMethod;
        }

        /// <summary>
        /// Indexer of the group collection, emitted as a C# indexer because the property is named
        /// Item and has a parameter. A bound collection creates a fresh container for the element
        /// at the given position on every read. A write copies a container's values into that
        /// element.
        /// </summary>
        private static CodeMemberProperty CreateContainerCollectionIndexer()
        {
            CodeMemberProperty indexerProperty = new CodeMemberProperty();
            indexerProperty.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            indexerProperty.Name = "Item";
            indexerProperty.HasGet = true;
            indexerProperty.HasSet = false;
            indexerProperty.Type = GenericTypeReference;

            indexerProperty.Parameters.Add(IndexParameterDeclaration);

            CodeMethodReferenceExpression activatorInvocation = new CodeMethodReferenceExpression(new CodeTypeReferenceExpression(typeof(Activator).Name), "CreateInstance");
            // Emits (T)Activator.CreateInstance(typeof(T), _Context, _XPath, index). It needs T to
            // have the (context, xPath, index) constructor, which CreateCollectionContainerClass
            // provides.
            CodeMethodInvokeExpression createInvoke = new CodeMethodInvokeExpression(activatorInvocation, new CodeTypeOfExpression(GenericTypeReference), FormContextFieldReference, XPathFieldReference, IndexArgumentReference);
            CodeCastExpression castCreateResult = new CodeCastExpression(GenericTypeReference, createInvoke);
            CodeMethodReturnStatement returnCreateResult = new CodeMethodReturnStatement(castCreateResult);

            // Normal get
            CodeIndexerExpression existingItemAtIndex = new CodeIndexerExpression(InternalListFieldReference, new CodeBinaryOperatorExpression(IndexArgumentReference, CodeBinaryOperatorType.Subtract, new CodePrimitiveExpression(1)));
            // In-memory reads come from _InternalList[index - 1] and skip the range check, so the
            // list's own bounds apply.
            indexerProperty.GetStatements.Add(CreateIfIsNewStatement(existingItemAtIndex, false));
            indexerProperty.GetStatements.Add(InvokeThrowIfOutOfRange);
            indexerProperty.GetStatements.Add(returnCreateResult);

            // Normal set
            CodeTypeReference containerBase = new CodeTypeReference("RepeatingContainerBase");
            // The value goes through object before the cast to RepeatingContainerBase because T
            // has no constraint that would allow a direct cast.
            CodeCastExpression castValueToObject = new CodeCastExpression(new CodeTypeReference(typeof(object)), new CodePropertySetValueReferenceExpression());
            CodeCastExpression cast = new CodeCastExpression(containerBase, castValueToObject);

            CodeVariableDeclarationStatement declareContainer = new CodeVariableDeclarationStatement(containerBase, "Container", cast);
            CodeVariableReferenceExpression declareContainerRef = new CodeVariableReferenceExpression(declareContainer.Name);

            // Emits Container.SetValues(_Context, _XPath, index). This binds the assigned
            // container to the element at that position and writes its held values into the form.
            CodeMethodInvokeExpression setValuesMethod = new CodeMethodInvokeExpression(declareContainerRef, "SetValues", FormContextFieldReference, XPathFieldReference, IndexArgumentReference);
            CodeAssignStatement assignValues = new CodeAssignStatement(existingItemAtIndex, new CodePropertySetValueReferenceExpression());
            indexerProperty.SetStatements.Add(CreateIfIsNewStatement(assignValues));
            indexerProperty.SetStatements.Add(InvokeThrowIfOutOfRange);
            indexerProperty.SetStatements.Add(declareContainer);
            indexerProperty.SetStatements.Add(setValuesMethod);

            return indexerProperty;
        }

        /// <summary>
        /// Indexer of the element collection. Reads and writes one value at _XPath[index] through
        /// NodeOperations, with positions from one. An in-memory collection uses _InternalList
        /// instead.
        /// </summary>
        private static CodeMemberProperty CreateCollectionIndexer()
        {
            CodeMemberProperty indexerProperty = new CodeMemberProperty();
            indexerProperty.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            indexerProperty.Name = "Item";
            indexerProperty.HasGet = true;
            indexerProperty.HasSet = false;
            indexerProperty.Type = GenericTypeReference;

            indexerProperty.Parameters.Add(IndexParameterDeclaration);

            // Normal get
            CodeMethodInvokeExpression getValue = new CodeMethodInvokeExpression(NodeOperationsReference, "GetValue", FormContextFieldReference, CreateInvokeStringFormatExpression(IndexArgumentReference));
            // GetValue is called with T as a type argument, so the stored text is read as the
            // collection's item type.
            getValue.Method.TypeArguments.Add(GenericTypeReference);
            CodeMethodReturnStatement returnValue = new CodeMethodReturnStatement(getValue);

            // Unsaved, but locally created values get
            CodeIndexerExpression existingItemAtIndex = new CodeIndexerExpression(InternalListFieldReference, new CodeBinaryOperatorExpression(IndexArgumentReference, CodeBinaryOperatorType.Subtract, new CodePrimitiveExpression(1)));
            indexerProperty.GetStatements.Add(CreateIfIsNewStatement(existingItemAtIndex, false));
            indexerProperty.GetStatements.Add(InvokeThrowIfOutOfRange);
            indexerProperty.GetStatements.Add(returnValue);

            // Normal set
            CodeMethodInvokeExpression elementNavigator = CreateInvokeNavigatorExpression(CreateInvokeStringFormatExpression(IndexArgumentReference));
            // Emits Element = NodeOperations.GetNavigator(_Context, "_XPath[index]"), the
            // navigator that SetValue writes through.
            CodeVariableDeclarationStatement childPathDeclaration = new CodeVariableDeclarationStatement(XPathNavigatorTypeReference, "Element", elementNavigator);
            CodeVariableReferenceExpression childPathReference = new CodeVariableReferenceExpression(childPathDeclaration.Name);

            // _IsNillable is passed so the value is written with the node's nillable setting.
            CodeMethodInvokeExpression setValue = new CodeMethodInvokeExpression(NodeOperationsReference, "SetValue", childPathReference, new CodePropertySetValueReferenceExpression(), new CodeFieldReferenceExpression(null, "_IsNillable"));
            
            CodeAssignStatement assign = new CodeAssignStatement(existingItemAtIndex, new CodePropertySetValueReferenceExpression());

            // Normal set
            indexerProperty.SetStatements.Add(CreateIfIsNewStatement(assign));
            // The range check runs before the navigator lookup, so positions outside 1 to Count
            // throw instead of writing.
            indexerProperty.SetStatements.Add(InvokeThrowIfOutOfRange);
            indexerProperty.SetStatements.Add(childPathDeclaration);
            indexerProperty.SetStatements.Add(setValue);

            return indexerProperty;
        }

        /// <summary>
        /// Emits Insert(index, item), with positions from one. A bound collection inserts a copy of
        /// _NewElement so it becomes the element at index, then assigns item through the indexer.
        /// An in-memory collection inserts into _InternalList at index - 1.
        /// </summary>
        private static CodeMemberMethod CreateInsertMethod()
        {
            CodeMemberMethod insertMethod = new CodeMemberMethod();
            insertMethod.Name = "Insert";
            insertMethod.Attributes = MemberAttributes.Public | MemberAttributes.Final;

            insertMethod.Parameters.Add(IndexParameterDeclaration);
            insertMethod.Parameters.Add(ItemParameterDeclaration);

            // Example: Insert(1, x) inserts before the current first element. Insert(3, x) inserts
            // after element [2], so the new element becomes [3]. Since the range check requires
            // index <= Count, appending goes through Add.
            CodeBinaryOperatorExpression indexIsFirstElementCheck = new CodeBinaryOperatorExpression(IndexArgumentReference, CodeBinaryOperatorType.IdentityEquality, new CodePrimitiveExpression(1));
            CodeConditionStatement checkIfFirstStatement = new CodeConditionStatement(indexIsFirstElementCheck);

            CodeVariableDeclarationStatement nextElementDeclaration = new CodeVariableDeclarationStatement(XPathNavigatorTypeReference, "NextElement", CreateInvokeNavigatorExpression(CreateInvokeStringFormatExpression(IndexArgumentReference)));
            CodeVariableReferenceExpression nextElementReference = new CodeVariableReferenceExpression(nextElementDeclaration.Name);

            CodeMethodInvokeExpression insertBeforeExpression = new CodeMethodInvokeExpression(nextElementReference, "InsertBefore", NewElementFieldReference);

            checkIfFirstStatement.TrueStatements.Add(nextElementDeclaration);
            checkIfFirstStatement.TrueStatements.Add(insertBeforeExpression);

            // PreviousElement is the element at index - 1, which must exist once index passed the
            // range check and is not 1.
            CodeVariableDeclarationStatement previousElementDeclaration = new CodeVariableDeclarationStatement(XPathNavigatorTypeReference, "PreviousElement", CreateInvokeNavigatorExpression(CreateInvokeStringFormatExpression(new CodeBinaryOperatorExpression(IndexArgumentReference, CodeBinaryOperatorType.Subtract, new CodePrimitiveExpression(1)))));
            CodeVariableReferenceExpression previousElementReference = new CodeVariableReferenceExpression(previousElementDeclaration.Name);

            CodeMethodInvokeExpression insertAfterExpression = new CodeMethodInvokeExpression(previousElementReference, "InsertAfter", NewElementFieldReference);
            checkIfFirstStatement.FalseStatements.Add(previousElementDeclaration);
            checkIfFirstStatement.FalseStatements.Add(insertAfterExpression);

            // Emitted as this[index] = item, placed after the insertion so the indexer writes into
            // the new element.
            CodeIndexerExpression existingItemAtIndex = new CodeIndexerExpression(new CodeThisReferenceExpression(), IndexArgumentReference);
            CodeAssignStatement assignNewElement = new CodeAssignStatement(existingItemAtIndex, ItemArgumentReference);

            CodeMethodInvokeExpression internalListInsertInvocation = new CodeMethodInvokeExpression(InternalListFieldReference, "Insert", new CodeBinaryOperatorExpression(IndexArgumentReference, CodeBinaryOperatorType.Subtract, new CodePrimitiveExpression(1)), ItemArgumentReference);

            // The _IsNew branch returns before the range check, so an in-memory insert is bounded
            // only by the list.
            insertMethod.Statements.Add(CreateIfIsNewStatement(internalListInsertInvocation, true));
            insertMethod.Statements.Add(InvokeThrowIfOutOfRange);
            insertMethod.Statements.Add(checkIfFirstStatement);
            insertMethod.Statements.Add(assignNewElement);

            return insertMethod;
        }

        /// <summary>
        /// Emits RemoveAt(index). An in-memory collection removes _InternalList[index - 1]. A bound
        /// one checks the range and deletes the form element through TryRemoveAt.
        /// </summary>
        private static CodeMemberMethod CreateRemoveAtMethod()
        {
            CodeMemberMethod removeAtMethod = new CodeMemberMethod();
            removeAtMethod.Name = "RemoveAt";
            removeAtMethod.Attributes = MemberAttributes.Public | MemberAttributes.Final;

            removeAtMethod.Parameters.Add(IndexParameterDeclaration);

            CodeMethodReferenceExpression tryRemoveAt = new CodeMethodReferenceExpression(null, "TryRemoveAt");
            CodeMethodInvokeExpression tryRemoveCall = new CodeMethodInvokeExpression(tryRemoveAt, new CodeExpression[] { IndexArgumentReference });
            CodeMethodInvokeExpression internalListRemoveAt = new CodeMethodInvokeExpression(InternalListFieldReference, "RemoveAt", new CodeBinaryOperatorExpression(IndexArgumentReference, CodeBinaryOperatorType.Subtract, new CodePrimitiveExpression(1)));

            removeAtMethod.Statements.Add(CreateIfIsNewStatement(internalListRemoveAt, true));
            removeAtMethod.Statements.Add(InvokeThrowIfOutOfRange);
            // TryRemoveAt's bool result is not used here, because the range check has already run.
            removeAtMethod.Statements.Add(tryRemoveCall);

            return removeAtMethod;
        }

        /// <summary>
        /// Emits TryRemoveAt(index). It deletes the form element at _XPath[index] and returns true,
        /// or returns false when no element is there. It does no range check and never looks at
        /// _IsNew.
        /// </summary>
        private static CodeMemberMethod CreateTryRemoveAtMethod()
        {
            CodeMemberMethod tryRemoveAtMethod = new CodeMemberMethod();
            tryRemoveAtMethod.Name = "TryRemoveAt";
            tryRemoveAtMethod.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            tryRemoveAtMethod.Parameters.Add(IndexParameterDeclaration);
            tryRemoveAtMethod.ReturnType = BooleanTypeReference;

            CodeMethodInvokeExpression elementToRemove = CreateInvokeNavigatorExpression(CreateInvokeStringFormatExpression(IndexArgumentReference));
            CodeVariableDeclarationStatement elementToRemoveDeclaration = new CodeVariableDeclarationStatement(XPathNavigatorTypeReference, "Element", elementToRemove);

            CodeVariableReferenceExpression elementToRemoveReference = new CodeVariableReferenceExpression(elementToRemoveDeclaration.Name);
            CodeBinaryOperatorExpression elementToRemoveNullCheck = new CodeBinaryOperatorExpression(elementToRemoveReference, CodeBinaryOperatorType.IdentityInequality, new CodePrimitiveExpression(null));

            CodeMethodInvokeExpression deleteElement = new CodeMethodInvokeExpression(elementToRemoveReference, "DeleteSelf");
            CodeMethodReturnStatement returnStatement = new CodeMethodReturnStatement(new CodePrimitiveExpression(true));
            // DeleteSelf removes the element from the form. Later elements move up one position.
            CodeConditionStatement removeCondition = new CodeConditionStatement(elementToRemoveNullCheck);
            removeCondition.TrueStatements.Add(deleteElement);
            removeCondition.TrueStatements.Add(returnStatement);

            CodeMethodReturnStatement returnFalseStatement = new CodeMethodReturnStatement(new CodePrimitiveExpression(false));

            tryRemoveAtMethod.Statements.Add(elementToRemoveDeclaration);
            tryRemoveAtMethod.Statements.Add(removeCondition);
            tryRemoveAtMethod.Statements.Add(returnFalseStatement);

            return tryRemoveAtMethod;
        }

        /// <summary>
        /// Emits IndexOf for element collections and returns a position from one, or -1. An
        /// in-memory collection holding the item returns its list index plus one. Otherwise the
        /// method walks the enumerator and counts positions from 1 until Equals matches.
        /// </summary>
        private static CodeMemberMethod CreateIndexOfMethod()
        {
            CodeMemberMethod indexOfMethod = new CodeMemberMethod();
            indexOfMethod.Name = "IndexOf";
            indexOfMethod.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            indexOfMethod.ReturnType = IntegerTypeReference;
            indexOfMethod.Parameters.Add(ItemParameterDeclaration);

            // Positions start at 1 and are raised after each item that does not match. Example:
            // items a, b, c and item b return 2.
            CodeVariableDeclarationStatement indexVariable = new CodeVariableDeclarationStatement(IntegerTypeReference, "Index", new CodePrimitiveExpression(1));
            CodeVariableReferenceExpression indexVariableRef = new CodeVariableReferenceExpression(indexVariable.Name);

            CodeMethodInvokeExpression enumeratorMethod = new CodeMethodInvokeExpression(new CodeMethodReferenceExpression(null, "GetEnumerator"));
            CodeVariableDeclarationStatement enumeratorVariable = new CodeVariableDeclarationStatement(GenericIEnumeratorTypeReference, "Items", enumeratorMethod);
            CodeVariableReferenceExpression enumeratorVariableRef = new CodeVariableReferenceExpression(enumeratorVariable.Name);

            CodeMethodInvokeExpression moveNextMethod = new CodeMethodInvokeExpression(enumeratorVariableRef, "MoveNext");

            CodeArgumentReferenceExpression itemArgumentRef = new CodeArgumentReferenceExpression("item");
            CodePropertyReferenceExpression enumeratorCurrent = new CodePropertyReferenceExpression(enumeratorVariableRef, "Current");
            CodeMethodInvokeExpression enumeratorEquals = new CodeMethodInvokeExpression(enumeratorCurrent, "Equals", itemArgumentRef);
            CodeMethodReturnStatement returnIndexReference = new CodeMethodReturnStatement(indexVariableRef);
            CodeConditionStatement enumeratorEqualsCondition = new CodeConditionStatement(enumeratorEquals, new CodeStatement[] { returnIndexReference });

            CodeAssignStatement indexIncrement = new CodeAssignStatement(indexVariableRef, new CodeBinaryOperatorExpression(indexVariableRef, CodeBinaryOperatorType.Add, new CodePrimitiveExpression(1)));

            // Emits for (; Items.MoveNext(); ). Each pass checks Current.Equals(item) and then
            // increments Index.
            CodeIterationStatement findIndexInCollectionStatement = new CodeIterationStatement(new CodeSnippetStatement(), moveNextMethod, new CodeSnippetStatement(), new CodeStatement[] { enumeratorEqualsCondition, indexIncrement });

            CodeMethodReturnStatement returnIndexFallBack = new CodeMethodReturnStatement(new CodePrimitiveExpression(-1));

            CodeMethodInvokeExpression internalListIndexOfInvocation = new CodeMethodInvokeExpression(InternalListFieldReference, "IndexOf", itemArgumentRef);
            CodeConditionStatement ifIsNewStatement = CreateIfIsNewStatement(new CodeBinaryOperatorExpression(internalListIndexOfInvocation, CodeBinaryOperatorType.Add, new CodePrimitiveExpression(1)), false);
            // One-based, as in the form; an item that the new list doesn't hold is looked for below, and gives -1
            ifIsNewStatement.Condition = new CodeBinaryOperatorExpression(ifIsNewStatement.Condition, CodeBinaryOperatorType.BooleanAnd, new CodeMethodInvokeExpression(InternalListFieldReference, "Contains", itemArgumentRef));

            indexOfMethod.Statements.Add(ifIsNewStatement);
            indexOfMethod.Statements.Add(indexVariable);
            indexOfMethod.Statements.Add(enumeratorVariable);
            indexOfMethod.Statements.Add(findIndexInCollectionStatement);
            indexOfMethod.Statements.Add(returnIndexFallBack);

            return indexOfMethod;
        }

        /// <summary>
        /// Emits IndexOf for group collections. An in-memory collection returns
        /// _InternalList.IndexOf(item) + 1. Otherwise it returns the item's own Index, which was
        /// fixed when the container was created.
        /// </summary>
        private static CodeMemberMethod CreateContainerIndexOfMethod()
        {
            CodeMemberMethod indexOfMethod = new CodeMemberMethod();
            indexOfMethod.Name = "IndexOf";
            indexOfMethod.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            indexOfMethod.ReturnType = IntegerTypeReference;
            indexOfMethod.Parameters.Add(ItemParameterDeclaration);

            // The item goes through object before the cast to RepeatingContainerBase, because T
            // has no constraint. Its stored Index is returned without searching the collection.
            CodeCastExpression itemCast = new CodeCastExpression(new CodeTypeReference(typeof(object)), ItemArgumentReference);
            CodeCastExpression repeatingContainerBase = new CodeCastExpression(new CodeTypeReference("RepeatingContainerBase"), itemCast);
            CodePropertyReferenceExpression indexReference = new CodePropertyReferenceExpression(repeatingContainerBase, "Index");
            CodeMethodReturnStatement returnIndexReference = new CodeMethodReturnStatement(indexReference);

            CodeMethodInvokeExpression internalListIndexOfInvocation = new CodeMethodInvokeExpression(InternalListFieldReference, "IndexOf", ItemArgumentReference);

            // In memory, an item not in the list gives -1 + 1 = 0, which the group Contains treats
            // as absent.
            indexOfMethod.Statements.Add(CreateIfIsNewStatement(new CodeBinaryOperatorExpression(internalListIndexOfInvocation, CodeBinaryOperatorType.Add, new CodePrimitiveExpression(1)), false));
            indexOfMethod.Statements.Add(returnIndexReference);

            return indexOfMethod;
        }

        /// <summary>
        /// Emits Add(item). An in-memory collection adds to the list. A bound one first adds a
        /// default element through the parameterless Add, then assigns item to the last position.
        /// </summary>
        private static CodeMemberMethod CreateAddMethod()
        {
            CodeMemberMethod addMethod = new CodeMemberMethod();
            addMethod.Name = "Add";
            addMethod.Attributes = MemberAttributes.Public | MemberAttributes.Final;

            addMethod.Parameters.Add(ItemParameterDeclaration);

            // Emits a call to the parameterless Add overload, which each collection kind defines,
            // so the element is in the form before it is written.
            CodeMethodInvokeExpression internalAdd = new CodeMethodInvokeExpression(null, "Add");

            // Emitted as this[this.Count] = item. Example: with two rows, the parameterless Add
            // makes three, then this[3] = item.
            CodeIndexerExpression lastItem = new CodeIndexerExpression(new CodeThisReferenceExpression(), CountPropertyReference);

            CodeAssignStatement lastItemEqualsItem = new CodeAssignStatement(lastItem, ItemArgumentReference);
            CodeMethodInvokeExpression internalListAdd = new CodeMethodInvokeExpression(InternalListFieldReference, "Add", ItemArgumentReference);

            addMethod.Statements.Add(CreateIfIsNewStatement(internalListAdd, true));
            addMethod.Statements.Add(internalAdd);
            addMethod.Statements.Add(lastItemEqualsItem);

            return addMethod;
        }

        /// <summary>
        /// Emits InternalAdd, which appends a copy of _NewElement to the form. An empty collection
        /// has no element to insert after, so InsertFirstElement finds a place through the schema
        /// siblings. Otherwise the copy goes after the element at position Count.
        /// </summary>
        private static CodeMemberMethod CreateInternalAddMethod()
        {
            CodeMemberMethod internalAddMethod = new CodeMemberMethod();
            internalAddMethod.Name = "InternalAdd";
            internalAddMethod.Attributes = MemberAttributes.Public | MemberAttributes.Final;

            // Count is read from the form here, since InternalAdd is only reached after the _IsNew
            // checks of its callers.
            CodeBinaryOperatorExpression countIsZero = new CodeBinaryOperatorExpression(CountPropertyReference, CodeBinaryOperatorType.IdentityEquality, new CodePrimitiveExpression(0));
            CodeConditionStatement countZeroCondition = new CodeConditionStatement(countIsZero);

            CodeMethodInvokeExpression insertFirstElement = new CodeMethodInvokeExpression(null, "InsertFirstElement", XPathFieldReference, NewElementFieldReference);
            countZeroCondition.TrueStatements.Add(insertFirstElement);

            // Example: with Count 3, the new element is inserted after _XPath[3] and becomes
            // element 4.
            CodeVariableDeclarationStatement lastElementVariable = new CodeVariableDeclarationStatement(XPathNavigatorTypeReference, "LastElement", CreateInvokeNavigatorExpression(CreateInvokeStringFormatExpression(CountPropertyReference)));
            CodeVariableReferenceExpression lastElementVariableRef = new CodeVariableReferenceExpression(lastElementVariable.Name);
            CodeMethodInvokeExpression insertNewElementAfter = new CodeMethodInvokeExpression(lastElementVariableRef, "InsertAfter", NewElementFieldReference);
            countZeroCondition.FalseStatements.Add(lastElementVariable);
            countZeroCondition.FalseStatements.Add(insertNewElementAfter);

            internalAddMethod.Statements.Add(countZeroCondition);

            return internalAddMethod;
        }

        /// <summary>
        /// Emits the parameterless Add for element collections. In memory it adds default(T) to the
        /// list. When bound it appends a default element through InternalAdd.
        /// </summary>
        private static CodeMemberMethod CreateAddEmptyMethod()
        {
            CodeMemberMethod addEmptyMethod = new CodeMemberMethod();
            addEmptyMethod.Name = "Add";
            addEmptyMethod.Attributes = MemberAttributes.Public | MemberAttributes.Final;

            CodeMethodInvokeExpression internalAdd = new CodeMethodInvokeExpression(null, "InternalAdd");

            // Emits _InternalList.Add(default(T)), which adds null or the type's zero value as the
            // new item.
            CodeMethodInvokeExpression internalListAdd = new CodeMethodInvokeExpression(InternalListFieldReference, "Add", new CodeDefaultValueExpression(GenericTypeReference));

            addEmptyMethod.Statements.Add(CreateIfIsNewStatement(internalListAdd, true));
            addEmptyMethod.Statements.Add(internalAdd);

            return addEmptyMethod;
        }

        /// <summary>
        /// Emits the parameterless Add for group collections. In memory it adds a new in-memory
        /// container to the list. When bound it appends a default element through InternalAdd.
        /// </summary>
        private static CodeMemberMethod CreateContainerAddEmptyMethod()
        {
            CodeMemberMethod addEmptyMethod = new CodeMemberMethod();
            addEmptyMethod.Name = "Add";
            addEmptyMethod.Attributes = MemberAttributes.Public | MemberAttributes.Final;

            CodeMethodInvokeExpression internalAdd = new CodeMethodInvokeExpression(null, "InternalAdd");

            // Emits (T)Activator.CreateInstance(typeof(T)), which runs the container's
            // parameterless constructor, so the added item has _IsNew set.
            CodeMethodReferenceExpression activatorInvoke = new CodeMethodReferenceExpression(new CodeTypeReferenceExpression(typeof(Activator).Name), "CreateInstance");
            CodeMethodInvokeExpression activatorInvocation = new CodeMethodInvokeExpression(activatorInvoke, new CodeTypeOfExpression(GenericTypeReference));
            CodeCastExpression castResult = new CodeCastExpression(GenericTypeReference, activatorInvocation);
            CodeMethodInvokeExpression internalListAdd = new CodeMethodInvokeExpression(InternalListFieldReference, "Add", castResult);

            addEmptyMethod.Statements.Add(CreateIfIsNewStatement(internalListAdd, true));
            addEmptyMethod.Statements.Add(internalAdd);

            return addEmptyMethod;
        }

        /// <summary>
        /// Emits Clear(), which forwards to the overload with RowSelectionOption.All and no table
        /// fields.
        /// </summary>
        private static CodeMemberMethod CreateClearMethod()
        {
            CodeMemberMethod clearMethod = new CodeMemberMethod();
            clearMethod.Name = "Clear";
            clearMethod.Attributes = MemberAttributes.Public | MemberAttributes.Final;

            CodeTypeReferenceExpression rowSelectionType = new CodeTypeReferenceExpression(typeof(Helpers.RowSelectionOption));
            CodeFieldReferenceExpression rowSelectionField = new CodeFieldReferenceExpression(rowSelectionType, "All");

            CodeMethodInvokeExpression thisClearMethodInvocation = new CodeMethodInvokeExpression(new CodeThisReferenceExpression(), "Clear", rowSelectionField);

            clearMethod.Statements.Add(thisClearMethodInvocation);

            return clearMethod;
        }

        /// <summary>
        /// Emits Clear(rowSelectionOptions, params string[] tableFields). An in-memory collection
        /// empties its list. A bound one passes the selected nodes to Helpers.ClearRepeatingTable
        /// together with the options and field names.
        /// </summary>
        private static CodeMemberMethod CreateClearOverloadMethod()
        {
            CodeMemberMethod clearMethod = new CodeMemberMethod();
            clearMethod.Name = "Clear";
            clearMethod.Attributes = MemberAttributes.Public | MemberAttributes.Final;

            CodeParameterDeclarationExpression rowSelectionParameter = new CodeParameterDeclarationExpression(typeof(Helpers.RowSelectionOption), "rowSelectionOptions");
            CodeArgumentReferenceExpression rowSelectionArgumentRef = new CodeArgumentReferenceExpression(rowSelectionParameter.Name);
 
            CodeParameterDeclarationExpression tableFieldsParameter = new CodeParameterDeclarationExpression(typeof(string[]), "tableFields");
            // ParamArrayAttribute makes the generator write the parameter as params string[], so
            // callers may leave out the field names.
            tableFieldsParameter.CustomAttributes.Add(new CodeAttributeDeclaration(new CodeTypeReference(typeof(ParamArrayAttribute))));
            CodeArgumentReferenceExpression tableFieldsArgumentRef = new CodeArgumentReferenceExpression(tableFieldsParameter.Name);

            clearMethod.Parameters.Add(rowSelectionParameter);
            clearMethod.Parameters.Add(tableFieldsParameter);

            CodeTypeReferenceExpression helpersType = new CodeTypeReferenceExpression(typeof(Helpers).FullName);
            CodeMethodReferenceExpression tableHelperClearMethod = new CodeMethodReferenceExpression(helpersType, "ClearRepeatingTable");
            // Emits Helpers.ClearRepeatingTable(_Context.Select(_XPath), rowSelectionOptions,
            // tableFields). The node set is taken at the time of the call.
            CodeMethodInvokeExpression tableHelperClearMethodInvocation = new CodeMethodInvokeExpression(tableHelperClearMethod, InvokeSelectXPath, rowSelectionArgumentRef, tableFieldsArgumentRef);

            // Elements that only exist in memory are cleared from the internal list
            CodeMethodInvokeExpression internalListClear = new CodeMethodInvokeExpression(InternalListFieldReference, "Clear");

            clearMethod.Statements.Add(CreateIfIsNewStatement(internalListClear, true));
            clearMethod.Statements.Add(tableHelperClearMethodInvocation);

            return clearMethod;
        }

        /// <summary>
        /// Emits Contains for element collections. In memory it asks the list. When bound it
        /// enumerates the values through GetEnumerator and returns true on the first item whose
        /// Equals accepts the argument, or false after the last.
        /// </summary>
        private static CodeMemberMethod CreateContainsMethod()
        {
            CodeMemberMethod containsMethod = new CodeMemberMethod();
            containsMethod.Name = "Contains";
            containsMethod.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            containsMethod.ReturnType = BooleanTypeReference;
            containsMethod.Parameters.Add(ItemParameterDeclaration);

            #region Enumeration Matching

            CodeMethodInvokeExpression enumeratorMethod = new CodeMethodInvokeExpression(new CodeMethodReferenceExpression(null, "GetEnumerator"));
            CodeVariableDeclarationStatement enumeratorVariable = new CodeVariableDeclarationStatement(GenericIEnumeratorTypeReference, "Items", enumeratorMethod);
            CodeVariableReferenceExpression enumeratorVariableRef = new CodeVariableReferenceExpression(enumeratorVariable.Name);

            CodeMethodInvokeExpression moveNextMethod = new CodeMethodInvokeExpression(enumeratorVariableRef, "MoveNext");

            CodePropertyReferenceExpression enumeratorCurrent = new CodePropertyReferenceExpression(enumeratorVariableRef, "Current");
            CodeMethodInvokeExpression enumeratorEquals = new CodeMethodInvokeExpression(enumeratorCurrent, "Equals", ItemArgumentReference);
            CodeMethodReturnStatement returnTrue = new CodeMethodReturnStatement(new CodePrimitiveExpression(true));
            CodeConditionStatement enumeratorEqualsCondition = new CodeConditionStatement(enumeratorEquals, returnTrue);

            CodeIterationStatement findIndexInCollectionStatement = new CodeIterationStatement(new CodeSnippetStatement(), moveNextMethod, new CodeSnippetStatement(), enumeratorEqualsCondition);

            CodeMethodReturnStatement returnFalse = new CodeMethodReturnStatement(new CodePrimitiveExpression(false));

            #endregion

            // In memory the list's Contains result is returned directly.
            containsMethod.Statements.Add(CreateIfIsNewStatement(new CodeMethodInvokeExpression(InternalListFieldReference, "Contains", ItemArgumentReference), false));
            containsMethod.Statements.Add(enumeratorVariable);
            containsMethod.Statements.Add(findIndexInCollectionStatement);
            containsMethod.Statements.Add(returnFalse);

            return containsMethod;
        }

        /// <summary>
        /// Emits Contains for group collections. In memory it asks the list. When bound it reads
        /// the item's position through IndexOf and accepts it when the position is not 0 and at
        /// most Count.
        /// </summary>
        private static CodeMemberMethod CreateContainerContainsMethod()
        {
            CodeMemberMethod containsMethod = new CodeMemberMethod();
            containsMethod.Name = "Contains";
            containsMethod.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            containsMethod.ReturnType = BooleanTypeReference;
            containsMethod.Parameters.Add(ItemParameterDeclaration);

            CodeMethodInvokeExpression indexOfInvokeMethod = new CodeMethodInvokeExpression(null, "IndexOf", ItemArgumentReference);
            CodeVariableDeclarationStatement indexStatement = new CodeVariableDeclarationStatement(IntegerTypeReference, "Index", indexOfInvokeMethod);
            CodeVariableReferenceExpression indexStatementRef = new CodeVariableReferenceExpression(indexStatement.Name);

            // Example: with Count 3, an item with Index 2 counts as contained. An item with Index
            // 0, such as a container from the parameterless constructor, or with Index 5 does not.
            CodeBinaryOperatorExpression indexIsNotZero = new CodeBinaryOperatorExpression(indexStatementRef, CodeBinaryOperatorType.IdentityInequality, new CodePrimitiveExpression(0));
            CodeBinaryOperatorExpression indexIsInRange = new CodeBinaryOperatorExpression(indexStatementRef, CodeBinaryOperatorType.LessThanOrEqual, CountPropertyReference);

            CodeBinaryOperatorExpression containsIndex = new CodeBinaryOperatorExpression(indexIsNotZero, CodeBinaryOperatorType.BooleanAnd, indexIsInRange);
            CodeMethodReturnStatement containsReturnValue = new CodeMethodReturnStatement(containsIndex);

            CodeMethodInvokeExpression internalListContains = new CodeMethodInvokeExpression(InternalListFieldReference, "Contains", ItemArgumentReference);
            
            containsMethod.Statements.Add(CreateIfIsNewStatement(internalListContains, false));
            containsMethod.Statements.Add(indexStatement);
            containsMethod.Statements.Add(containsReturnValue);

            return containsMethod;
        }

        private static CodeMemberMethod CreateCopyToMethod()
        {
            CodeMemberMethod copyToMethod = new CodeMemberMethod();
            copyToMethod.Name = "CopyTo";
            copyToMethod.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            
            copyToMethod.Parameters.Add(new CodeParameterDeclarationExpression("T[]", "array"));
            copyToMethod.Parameters.Add(new CodeParameterDeclarationExpression(IntegerTypeReference, "arrayIndex"));

            CodeThrowExceptionStatement throwException = new CodeThrowExceptionStatement(new CodeObjectCreateExpression(new CodeTypeReference(typeof(NotImplementedException))));
            copyToMethod.Statements.Add(throwException);

            return copyToMethod;
        }

        /// <summary>
        /// Emits Remove(item). In memory it returns the list's Remove result. When bound it looks
        /// up the position with IndexOf and deletes through TryRemoveAt, returning whether an
        /// element was found there.
        /// </summary>
        private static CodeMemberMethod CreateRemoveMethod()
        {
            CodeMemberMethod removeMethod = new CodeMemberMethod();
            removeMethod.Name = "Remove";
            removeMethod.ReturnType = BooleanTypeReference;
            removeMethod.Attributes = MemberAttributes.Public | MemberAttributes.Final;

            removeMethod.Parameters.Add(ItemParameterDeclaration);

            CodeMethodReferenceExpression indexOf = new CodeMethodReferenceExpression(null, "IndexOf");
            CodeMethodReferenceExpression tryRemoveAt = new CodeMethodReferenceExpression(null, "TryRemoveAt");

            CodeMethodInvokeExpression indexOfMethod = new CodeMethodInvokeExpression(indexOf, ItemArgumentReference);
            // For element collections an unknown item gives IndexOf -1, and TryRemoveAt(-1) looks
            // up _XPath[-1].
            CodeMethodInvokeExpression tryRemoveMethod = new CodeMethodInvokeExpression(tryRemoveAt, indexOfMethod);

            CodeMethodInvokeExpression internalListRemove = new CodeMethodInvokeExpression(InternalListFieldReference, "Remove", ItemArgumentReference);
            CodeMethodReturnStatement removeReturnStatement = new CodeMethodReturnStatement(tryRemoveMethod);

            removeMethod.Statements.Add(CreateIfIsNewStatement(internalListRemove, false));
            removeMethod.Statements.Add(removeReturnStatement);

            return removeMethod;
        }

        /// <summary>
        /// Emits Count. In memory it is the list's count. When bound it is the number of nodes
        /// _Context.Select(_XPath) returns, read again on each call.
        /// </summary>
        private static CodeMemberProperty CreateCountProperty()
        {
            CodeMemberProperty countProperty = new CodeMemberProperty();
            countProperty.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            countProperty.Name = "Count";
            countProperty.HasGet = true;
            countProperty.Type = new CodeTypeReference(typeof(Int32));

            // Emits _Context.Select(_XPath).Count, so the value reflects elements that other code
            // added or removed in the form.
            CodePropertyReferenceExpression xpathCount = new CodePropertyReferenceExpression(InvokeSelectXPath, "Count");
            CodeMethodReturnStatement returnXpathCount = new CodeMethodReturnStatement(xpathCount);

            CodePropertyReferenceExpression internalListCount = new CodePropertyReferenceExpression(InternalListFieldReference, "Count");

            countProperty.GetStatements.Add(CreateIfIsNewStatement(internalListCount, false));
            countProperty.GetStatements.Add(returnXpathCount);

            return countProperty;
        }

        private static CodeMemberProperty CreateIsReadOnlyProperty()
        {
            CodeMemberProperty isReadOnlyProperty = new CodeMemberProperty();
            isReadOnlyProperty.Name = "IsReadOnly";
            isReadOnlyProperty.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            isReadOnlyProperty.Type = BooleanTypeReference;
            isReadOnlyProperty.HasGet = true;

            CodeMethodReturnStatement returnIsReadOnly = new CodeMethodReturnStatement(new CodePrimitiveExpression(false));
            isReadOnlyProperty.GetStatements.Add(returnIsReadOnly);

            return isReadOnlyProperty;
        }

        /// <summary>
        /// _IsNillable holds the nillable flag from the bound constructor. It stays false for
        /// in-memory element collections.
        /// </summary>
        private static CodeMemberField CreateIsNillableField()
        {
            CodeMemberField isNillableField = new CodeMemberField(BooleanTypeReference, "_IsNillable");
            isNillableField.Attributes = MemberAttributes.Private;

            return isNillableField;
        }

        /// <summary>
        /// With no access flag set, the C# generator writes no modifier. The name
        /// System.Collections.IEnumerable.GetEnumerator then becomes an explicit interface
        /// implementation that returns the generic enumerator.
        /// </summary>
        private static CodeMemberMethod CreateGetEnumeratorMethod()
        {
            CodeMemberMethod nonGenericEnumeratorMethod = new CodeMemberMethod();
            nonGenericEnumeratorMethod.Name = typeof(IEnumerable).FullName + ".GetEnumerator";
            nonGenericEnumeratorMethod.Attributes = MemberAttributes.Final;
            nonGenericEnumeratorMethod.ReturnType = new CodeTypeReference(typeof(IEnumerator));

            CodeMethodReferenceExpression nonGenericEnumerator = new CodeMethodReferenceExpression(new CodeThisReferenceExpression(), "GetEnumerator");
            CodeMethodInvokeExpression nonGenericEnumeratorInvokation = new CodeMethodInvokeExpression(nonGenericEnumerator);
            CodeMethodReturnStatement nonGenericEnumeratorInvokationReturn = new CodeMethodReturnStatement(nonGenericEnumeratorInvokation);

            nonGenericEnumeratorMethod.Statements.Add(nonGenericEnumeratorInvokationReturn);

            return nonGenericEnumeratorMethod;
        }

        /// <summary>
        /// Emits GetEnumerator() as an iterator. It reads Count once, then yields this[i + 1] for i
        /// from 0 up to Count - 1. Example: with Count 3 it yields this[1], this[2] and this[3].
        /// Every item goes through the indexer, so in-memory and bound collections enumerate the
        /// same way.
        /// </summary>
        private static CodeMemberMethod CreateGetEnumeratorTMethod()
        {
            CodeMemberMethod enumeratorMethod = new CodeMemberMethod();
            enumeratorMethod.Name = "GetEnumerator";
            enumeratorMethod.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            enumeratorMethod.ReturnType = GenericIEnumeratorTypeReference;

            // Count is stored in a local before the loop, so elements added while enumerating are
            // not visited.
            CodeVariableDeclarationStatement countVariable = new CodeVariableDeclarationStatement(IntegerTypeReference, "Count", CountPropertyReference);
            CodeVariableReferenceExpression countRef = new CodeVariableReferenceExpression(countVariable.Name);

            CodeVariableDeclarationStatement iLoopVariable = new CodeVariableDeclarationStatement(typeof(int), "i", new CodePrimitiveExpression(0));
            CodeVariableReferenceExpression iLoopVariableReference = new CodeVariableReferenceExpression(iLoopVariable.Name);
            CodeBinaryOperatorExpression iLoopCheckExpression = new CodeBinaryOperatorExpression(iLoopVariableReference, CodeBinaryOperatorType.LessThan, countRef);
            CodeAssignStatement iLoopIncrement = new CodeAssignStatement(iLoopVariableReference, new CodeBinaryOperatorExpression(iLoopVariableReference, CodeBinaryOperatorType.Add, new CodePrimitiveExpression(1)));

            // The yield statement is written as a raw snippet because CodeDOM has no iterator
            // statement.
            CodeSnippetExpression yieldReturn = new CodeSnippetExpression("yield return this[i+1];");
            
            CodeIterationStatement forStatement = new CodeIterationStatement(iLoopVariable, iLoopCheckExpression, iLoopIncrement);
            forStatement.Statements.Add(yieldReturn);

            enumeratorMethod.Statements.Add(countVariable);
            enumeratorMethod.Statements.Add(forStatement);

            return enumeratorMethod;
        }

        /// <summary>
        /// Emits Find(XPathNavigator node) for group collections. It checks that the node's full
        /// path lies under this collection. It then climbs from the node to the row element, counts
        /// earlier siblings of the same name to get the row's position, and returns the container
        /// at that position. It returns default(T) when the node is not under the collection.
        /// </summary>
        private static CodeMemberMethod CreateFindNavigatorMethod()
        {
            CodeMemberMethod findMethod = new CodeMemberMethod();
            findMethod.Name = "Find";
            findMethod.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            findMethod.ReturnType = GenericTypeReference;

            CodeParameterDeclarationExpression nodeParam = new CodeParameterDeclarationExpression(XPathNavigatorTypeReference, "node");
            CodeArgumentReferenceExpression nodeArgRef = new CodeArgumentReferenceExpression(nodeParam.Name);
            findMethod.Parameters.Add(nodeParam);

            // FormInfo.GetFullXPath gives the node's path from the document root, which is
            // compared textually with _XPath.
            CodeMethodInvokeExpression getFullXPath = new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(typeof(FormInfo)), "GetFullXPath", nodeArgRef);
            CodeVariableDeclarationStatement xPathVariable = new CodeVariableDeclarationStatement(StringTypeReference, "XPath", getFullXPath);
            CodeVariableReferenceExpression xPathVariableRef = new CodeVariableReferenceExpression(xPathVariable.Name);

            // Emitted as XPath.Contains(_XPath) == false. The node is rejected when the
            // collection's path text does not appear in its own path.
            CodeMethodInvokeExpression containsPathMethod = new CodeMethodInvokeExpression(xPathVariableRef, "Contains", XPathFieldReference);
            CodeBinaryOperatorExpression containsPathCheck = new CodeBinaryOperatorExpression(containsPathMethod, CodeBinaryOperatorType.ValueEquality, new CodePrimitiveExpression(false));
            CodeConditionStatement containsPathCondition = new CodeConditionStatement(containsPathCheck);

            CodeMethodReturnStatement returnDefault = new CodeMethodReturnStatement(new CodeDefaultValueExpression(GenericTypeReference));

            containsPathCondition.TrueStatements.Add(returnDefault);

            // The navigator is cloned so the caller's navigator does not move when MoveToParent
            // climbs below.
            CodeMethodInvokeExpression cloneInvoke = new CodeMethodInvokeExpression(nodeArgRef, "Clone");
            CodeVariableDeclarationStatement nodeVariable = new CodeVariableDeclarationStatement(XPathNavigatorTypeReference, "Node", cloneInvoke);
            CodeVariableReferenceExpression nodeVariableRef = new CodeVariableReferenceExpression(nodeVariable.Name);

            // The number of steps below the collection decides how far to climb. Example: if
            // GetFullXPath returns /my:root/my:rows/my:f and _XPath is /my:root/my:rows, the
            // remainder /my:f splits on '/' into two parts. That gives ChildPosition 2 and one
            // MoveToParent, which reaches the row.
            CodeMethodInvokeExpression stripName = new CodeMethodInvokeExpression(xPathVariableRef, "Replace", XPathFieldReference, new CodePrimitiveExpression(String.Empty));
            CodeMethodInvokeExpression splitPath = new CodeMethodInvokeExpression(stripName, "Split", new CodePrimitiveExpression('/'));
            CodePropertyReferenceExpression splitPathLength = new CodePropertyReferenceExpression(splitPath, "Length");
            CodeVariableDeclarationStatement childPositionVariable = new CodeVariableDeclarationStatement(IntegerTypeReference, "ChildPosition", splitPathLength);
            CodeVariableReferenceExpression childPositionVariableRef = new CodeVariableReferenceExpression(childPositionVariable.Name);

            // The loop starts at 1, so it climbs ChildPosition - 1 times. A node that is itself a
            // row (remainder empty, one part) does not climb at all.
            CodeVariableDeclarationStatement iLoopVariable = new CodeVariableDeclarationStatement(typeof(int), "i", new CodePrimitiveExpression(1));
            CodeVariableReferenceExpression iLoopVariableReference = new CodeVariableReferenceExpression(iLoopVariable.Name);
            CodeBinaryOperatorExpression iLoopCheckExpression = new CodeBinaryOperatorExpression(iLoopVariableReference, CodeBinaryOperatorType.LessThan, childPositionVariableRef);
            CodeAssignStatement iLoopIncrement = new CodeAssignStatement(iLoopVariableReference, new CodeBinaryOperatorExpression(iLoopVariableReference, CodeBinaryOperatorType.Add, new CodePrimitiveExpression(1)));
            CodeMethodInvokeExpression moveToParent = new CodeMethodInvokeExpression(nodeVariableRef, "MoveToParent");
            
            CodeIterationStatement iterateToRootStatement = new CodeIterationStatement(iLoopVariable, iLoopCheckExpression, iLoopIncrement);
            iterateToRootStatement.Statements.Add(moveToParent);

            // Emits the XPath count(preceding-sibling::name)+1, the row's position among siblings
            // with its own name. Example: the third row has two preceding siblings, giving 3.
            CodePrimitiveExpression precedingSiblingXPathFormat = new CodePrimitiveExpression("count(preceding-sibling::{0})+1");
            CodePropertyReferenceExpression nodeName = new CodePropertyReferenceExpression(nodeVariableRef, "Name");

            CodeMethodInvokeExpression precedingSiblingXPath = new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(StringTypeReference), "Format", precedingSiblingXPathFormat, nodeName);
            CodeVariableDeclarationStatement xpathExpression = new CodeVariableDeclarationStatement(StringTypeReference, "Expression", precedingSiblingXPath);
            CodeVariableReferenceExpression xpathExpressionRef = new CodeVariableReferenceExpression(xpathExpression.Name);

            // Evaluate returns the count as a double, so it is cast to double and then to int
            // before indexing.
            CodeMethodInvokeExpression evaluatedPrecedingSiblingXPath = new CodeMethodInvokeExpression(nodeVariableRef, "Evaluate", xpathExpressionRef, nodeVariableRef);
            CodeCastExpression castToDouble = new CodeCastExpression(typeof(double), evaluatedPrecedingSiblingXPath);
            CodeCastExpression castIntFromDouble = new CodeCastExpression(typeof(int), castToDouble);
            CodeVariableDeclarationStatement positionVariable = new CodeVariableDeclarationStatement(IntegerTypeReference, "Position", castIntFromDouble);
            CodeVariableReferenceExpression positionReference = new CodeVariableReferenceExpression(positionVariable.Name);

            // Emitted as this[Position], so the collection's indexer creates the container bound
            // to that row.
            CodeIndexerExpression resultAtIndex = new CodeIndexerExpression(new CodeThisReferenceExpression(), positionReference);
            CodeMethodReturnStatement returnAtIndexExpression = new CodeMethodReturnStatement(resultAtIndex);
            
            containsPathCondition.FalseStatements.Add(nodeVariable);
            containsPathCondition.FalseStatements.Add(childPositionVariable);
            containsPathCondition.FalseStatements.Add(iterateToRootStatement);
            containsPathCondition.FalseStatements.Add(xpathExpression);
            containsPathCondition.FalseStatements.Add(positionVariable);
            containsPathCondition.FalseStatements.Add(returnAtIndexExpression);

            findMethod.Statements.Add(xPathVariable);
            findMethod.Statements.Add(containsPathCondition);

            return findMethod;
        }

        /// <summary>
        /// Emits Find(string xPathFilter) for group collections. It replaces the right-most index
        /// of _XPath with the filter as an XPath predicate, takes the first matching element, and
        /// passes it to Find(XPathNavigator). It returns default(T) when nothing matches.
        /// </summary>
        private static CodeMemberMethod CreateFindStringMethod()
        {
            CodeMemberMethod findMethod = new CodeMemberMethod();
            findMethod.Name = "Find";
            findMethod.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            findMethod.ReturnType = GenericTypeReference;

            CodeParameterDeclarationExpression xpathFilter = new CodeParameterDeclarationExpression(StringTypeReference, "xPathFilter");
            CodeArgumentReferenceExpression xpathFilterArgRef = new CodeArgumentReferenceExpression(xpathFilter.Name);
            findMethod.Parameters.Add(xpathFilter);

            // Example: _XPath /my:root/my:rows and filter my:f='x' give
            // /my:root/my:rows[my:f='x']. An index already on the path, as in rows[2], is removed
            // first so the filter takes its place.
            CodeMethodInvokeExpression removeLastIndexExpression = new CodeMethodInvokeExpression(null, "RemoveLastIndexFromXPath", XPathFieldReference);
            CodeMethodInvokeExpression adjustedXPath = new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(StringTypeReference), "Format", new CodePrimitiveExpression("{0}[{1}]"), removeLastIndexExpression, xpathFilterArgRef);
            CodeVariableDeclarationStatement xpathVariable = new CodeVariableDeclarationStatement(StringTypeReference, "XPath", adjustedXPath);
            CodeVariableReferenceExpression xpathVariableRef = new CodeVariableReferenceExpression(xpathVariable.Name);

            CodeMethodInvokeExpression nodeSelection = CreateInvokeNavigatorExpression(xpathVariableRef);
            CodeVariableDeclarationStatement nodeVariable = new CodeVariableDeclarationStatement(XPathNavigatorTypeReference, "Node", nodeSelection);
            CodeVariableReferenceExpression nodeVariableRef = new CodeVariableReferenceExpression(nodeVariable.Name);

            // A null navigator means no element matched the filter, and default(T), null for
            // container types, is returned.
            CodeBinaryOperatorExpression isNodeNullCheck = new CodeBinaryOperatorExpression(nodeVariableRef, CodeBinaryOperatorType.ValueEquality, new CodePrimitiveExpression(null));
            CodeMethodReturnStatement returnNull = new CodeMethodReturnStatement(new CodeDefaultValueExpression(GenericTypeReference));
            CodeMethodInvokeExpression findInvoke = new CodeMethodInvokeExpression(null, "Find", nodeVariableRef);
            CodeMethodReturnStatement returnResult = new CodeMethodReturnStatement(findInvoke);

            CodeConditionStatement nodeNotFound = new CodeConditionStatement(isNodeNullCheck);
            nodeNotFound.TrueStatements.Add(returnNull);
            nodeNotFound.FalseStatements.Add(returnResult);

            findMethod.Statements.Add(xpathVariable);
            findMethod.Statements.Add(nodeVariable);
            findMethod.Statements.Add(nodeNotFound);

            return findMethod;
        }

        /// <summary>
        /// Emits Find(Predicate&lt;T&gt; match). It enumerates the items through GetEnumerator and
        /// returns the first one for which match returns true, or default(T) when none does. It
        /// works the same for in-memory and bound collections.
        /// </summary>
        private static CodeMemberMethod CreateFindPredicateMethod()
        {
            CodeMemberMethod findMethod = new CodeMemberMethod();
            findMethod.Name = "Find";
            findMethod.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            findMethod.ReturnType = GenericTypeReference;

            findMethod.Parameters.Add(MatchParameterDeclaration);

            CodeMethodInvokeExpression enumeratorMethod = new CodeMethodInvokeExpression(new CodeMethodReferenceExpression(null, "GetEnumerator"));
            CodeVariableDeclarationStatement enumeratorVariable = new CodeVariableDeclarationStatement(GenericIEnumeratorTypeReference, "Items", enumeratorMethod);
            CodeVariableReferenceExpression enumeratorVariableRef = new CodeVariableReferenceExpression(enumeratorVariable.Name);

            CodeMethodInvokeExpression moveNextMethod = new CodeMethodInvokeExpression(enumeratorVariableRef, "MoveNext");

            CodePropertyReferenceExpression enumeratorCurrent = new CodePropertyReferenceExpression(enumeratorVariableRef, "Current");
            // The delegate is invoked on each item in order, so match decides which item comes
            // first and is returned.
            CodeDelegateInvokeExpression invokeMatch = new CodeDelegateInvokeExpression(MatchArgumentReference, enumeratorCurrent);
            CodeBinaryOperatorExpression invokeMatchResultCheck = new CodeBinaryOperatorExpression(invokeMatch, CodeBinaryOperatorType.ValueEquality, new CodePrimitiveExpression(true));
            CodeMethodReturnStatement returnCurrent = new CodeMethodReturnStatement(enumeratorCurrent);

            CodeConditionStatement invokeMatchResultCondition = new CodeConditionStatement(invokeMatchResultCheck, returnCurrent);

            CodeIterationStatement findEnumeratorIndex = new CodeIterationStatement(new CodeSnippetStatement(), moveNextMethod, new CodeSnippetStatement(), invokeMatchResultCondition);

            CodeMethodReturnStatement defaultReturn = new CodeMethodReturnStatement(new CodeDefaultValueExpression(GenericTypeReference));

            findMethod.Statements.Add(enumeratorVariable);
            findMethod.Statements.Add(findEnumeratorIndex);
            findMethod.Statements.Add(defaultReturn);

            return findMethod;
        }

        /// <summary>
        /// Emits FindAll(string xPathFilter) for group collections. It selects every element
        /// matching the collection path with the filter as predicate, keeps those whose full path
        /// contains _XPath, and turns each into a container through Find(XPathNavigator). It
        /// returns an empty list when nothing matches.
        /// </summary>
        private static CodeMemberMethod CreateFindAllStringMethod()
        {
            CodeMemberMethod findAllMethod = new CodeMemberMethod();
            findAllMethod.Name = "FindAll";
            findAllMethod.ReturnType = new CodeTypeReference("List", new[] { GenericTypeReference });
            findAllMethod.Attributes = MemberAttributes.Public | MemberAttributes.Final;

            CodeParameterDeclarationExpression xpathFilter = new CodeParameterDeclarationExpression(StringTypeReference, "xPathFilter");
            CodeArgumentReferenceExpression xPathFilterArgRef = new CodeArgumentReferenceExpression(xpathFilter.Name);
            findAllMethod.Parameters.Add(xpathFilter);

            CodeMethodInvokeExpression removeLastIndexExpression = new CodeMethodInvokeExpression(null, "RemoveLastIndexFromXPath", XPathFieldReference);
            CodeMethodInvokeExpression adjustedXPath = new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(StringTypeReference), "Format", new CodePrimitiveExpression("{0}[{1}]"), removeLastIndexExpression, xPathFilterArgRef);
            CodeVariableDeclarationStatement xpathVariable = new CodeVariableDeclarationStatement(StringTypeReference, "XPath", adjustedXPath);
            CodeVariableReferenceExpression xpathVariableRef = new CodeVariableReferenceExpression(xpathVariable.Name);

            // Emits _Context.Select(XPath), which iterates all matches rather than only the first
            // as in Find(string).
            CodeMethodInvokeExpression findNodeSelection = new CodeMethodInvokeExpression(FormContextFieldReference, "Select", xpathVariableRef);
            CodeVariableDeclarationStatement nodeVariable = new CodeVariableDeclarationStatement(typeof(XPathNodeIterator).Name, "Iterator", findNodeSelection);
            CodeVariableReferenceExpression nodeVariableRef = new CodeVariableReferenceExpression(nodeVariable.Name);

            var resultListType = new CodeTypeReference("List", new CodeTypeReference[] { GenericTypeReference });
            CodeVariableDeclarationStatement resultList = new CodeVariableDeclarationStatement(resultListType, "Results", new CodeObjectCreateExpression(resultListType));
            CodeVariableReferenceExpression resultListRef = new CodeVariableReferenceExpression(resultList.Name);

            CodeMethodInvokeExpression nextResult = new CodeMethodInvokeExpression(nodeVariableRef, "MoveNext");
            CodePropertyReferenceExpression currentResultRef = new  CodePropertyReferenceExpression (nodeVariableRef, "Current");
            CodeMethodInvokeExpression findInvoke = new CodeMethodInvokeExpression(null, "Find", currentResultRef);
            CodeMethodInvokeExpression addResult = new CodeMethodInvokeExpression(resultListRef, "Add", findInvoke);
            CodeMethodInvokeExpression getFullXPath = new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(typeof(FormInfo)), "GetFullXPath", currentResultRef);
            // The full-path check keeps only matches under this collection's path, so
            // Find(XPathNavigator) never rejects a node added here.
            CodeMethodInvokeExpression isOfThisCollection = new CodeMethodInvokeExpression(getFullXPath, "Contains", XPathFieldReference);
            CodeIterationStatement nextResultIteration = new CodeIterationStatement(new CodeSnippetStatement(), nextResult, new CodeSnippetStatement() );
            nextResultIteration.Statements.Add(new CodeConditionStatement(isOfThisCollection, new CodeExpressionStatement(addResult)));
            
            CodeMethodReturnStatement returnResults = new CodeMethodReturnStatement(resultListRef);

            // Results is declared before the path and selection, so the list exists even when the
            // loop adds nothing.
            findAllMethod.Statements.Add(resultList);
            findAllMethod.Statements.Add(xpathVariable);
            findAllMethod.Statements.Add(nodeVariable);
            findAllMethod.Statements.Add(nextResultIteration);
            findAllMethod.Statements.Add(returnResults);

            return findAllMethod;
        }

        /// <summary>
        /// Emits FindAll(Predicate&lt;T&gt; match). It enumerates every item and collects those for
        /// which match returns true into a new List&lt;T&gt;, in collection order. The list is
        /// empty when nothing matches.
        /// </summary>
        private static CodeMemberMethod CreateFindAllPredicateMethod()
        {
            CodeMemberMethod findMethod = new CodeMemberMethod();
            findMethod.Name = "FindAll";
            findMethod.ReturnType = new CodeTypeReference("List", new[] { GenericTypeReference });
            findMethod.Parameters.Add(MatchParameterDeclaration);
            findMethod.Attributes = MemberAttributes.Public | MemberAttributes.Final;

            var resultListTypeReference = new CodeTypeReference("List", new[] { GenericTypeReference });
            CodeVariableDeclarationStatement resultListVariable = new CodeVariableDeclarationStatement(resultListTypeReference, "Results", new CodeObjectCreateExpression(resultListTypeReference));
            CodeVariableReferenceExpression resultListVariableRef = new CodeVariableReferenceExpression(resultListVariable.Name);

            CodeMethodInvokeExpression enumeratorMethod = new CodeMethodInvokeExpression(new CodeMethodReferenceExpression(null, "GetEnumerator"));
            CodeVariableDeclarationStatement enumeratorVariable = new CodeVariableDeclarationStatement(GenericIEnumeratorTypeReference, "Items", enumeratorMethod);
            CodeVariableReferenceExpression enumeratorVariableRef = new CodeVariableReferenceExpression(enumeratorVariable.Name);

            CodeMethodInvokeExpression moveNextMethod = new CodeMethodInvokeExpression(enumeratorVariableRef, "MoveNext");

            CodePropertyReferenceExpression enumeratorCurrent = new CodePropertyReferenceExpression(enumeratorVariableRef, "Current");
            CodeDelegateInvokeExpression invokeMatch = new CodeDelegateInvokeExpression(MatchArgumentReference, enumeratorCurrent);
            CodeBinaryOperatorExpression invokeMatchResultCheck = new CodeBinaryOperatorExpression(invokeMatch, CodeBinaryOperatorType.ValueEquality, new CodePrimitiveExpression(true));
            CodeMethodInvokeExpression addResultToResults = new CodeMethodInvokeExpression(resultListVariableRef, "Add", enumeratorCurrent);

            CodeConditionStatement invokeMatchResultCondition = new CodeConditionStatement(invokeMatchResultCheck);
            invokeMatchResultCondition.TrueStatements.Add(addResultToResults);

            CodeIterationStatement findEnumeratorIndex = new CodeIterationStatement(new CodeSnippetStatement(), moveNextMethod, new CodeSnippetStatement(), new CodeStatement[] { invokeMatchResultCondition });

            CodeMethodReturnStatement returnMatchingItems = new CodeMethodReturnStatement(resultListVariableRef);

            findMethod.Statements.Add(resultListVariable);
            findMethod.Statements.Add(enumeratorVariable);
            findMethod.Statements.Add(findEnumeratorIndex);
            findMethod.Statements.Add(returnMatchingItems);

            return findMethod;
        }

        /// <summary>
        /// Emits the abstract ContainerBase that every container and collection derives from. It
        /// holds the shared _Context, _XPath and _IsNew. It also provides the virtual SetValues,
        /// the two index-stripping helpers, the virtual GetNavigator and Exists built on it.
        /// </summary>
        private static CodeTypeDeclaration CreateContainerBaseClass()
        {
            CodeTypeDeclaration baseClass = new CodeTypeDeclaration("ContainerBase");
            baseClass.IsClass = true;
            baseClass.TypeAttributes = TypeAttributes.Public | TypeAttributes.Abstract;

            CodeMemberField field_Context = new CodeMemberField(IDataSourceContextTypeReference, "_Context");
            // Protected, so generated properties in derived classes bind the bare name _Context to
            // this field.
            field_Context.Attributes = MemberAttributes.Family;

            CodeMemberField field_XPath = new CodeMemberField(StringTypeReference, "_XPath");
            field_XPath.Attributes = MemberAttributes.Family;

            CodeMemberField field_IsNew = new CodeMemberField(BooleanTypeReference, "_IsNew");
            field_IsNew.Attributes = MemberAttributes.Family;
            
            // The constructor stores the context and path first, then decides whether the object
            // exists only in memory.
            CodeConstructor constructor = new CodeConstructor();
            constructor.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            constructor.Parameters.Add(FormParameterDeclaration);
            constructor.Parameters.Add(XPathParameterDeclaration);
            constructor.Statements.Add(new CodeAssignStatement(FormContextFieldReference, FormArgumentReference));
            constructor.Statements.Add(new CodeAssignStatement(XPathFieldReference, XPathArgumentReference));

            // Set the new element boolean if we're passing a null context or xpath expression
            CodeBinaryOperatorExpression isFormNull = new CodeBinaryOperatorExpression(FormArgumentReference, CodeBinaryOperatorType.ValueEquality, new CodePrimitiveExpression(null));
            // Example: the parameterless constructors pass (null, null), and an empty path also
            // counts. Either condition sets _IsNew, so all accessors keep values locally until
            // SetValues binds the object.
            CodeMethodInvokeExpression isXPathNullOrEmpty = new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(StringTypeReference), "IsNullOrEmpty", XPathArgumentReference);
            CodeBinaryOperatorExpression isNewCheck = new CodeBinaryOperatorExpression(isFormNull, CodeBinaryOperatorType.BooleanOr, isXPathNullOrEmpty);
            CodeConditionStatement checkIfNewCondition = new CodeConditionStatement(isNewCheck);
            checkIfNewCondition.TrueStatements.Add(new CodeAssignStatement(new CodeFieldReferenceExpression(null, field_IsNew.Name), new CodePrimitiveExpression(true)));

            constructor.Statements.Add(checkIfNewCondition);

            // _IsNew is only ever set to true here and to false in the SetValues methods.
            baseClass.Members.Add(field_Context);
            baseClass.Members.Add(field_XPath);
            baseClass.Members.Add(field_IsNew);
            baseClass.Members.Add(constructor);
            baseClass.Members.Add(CreateSetValuesMethod(false));
            baseClass.Members.Add(CreateRemoveIndexesMethod());
            baseClass.Members.Add(CreateRemoveLastIndexMethod());
            baseClass.Members.Add(CreateGetNavigatorMethod(false));
            baseClass.Members.Add(CreateExistsMethod());

            return baseClass;
        }

        /// <summary>
        /// Emits the abstract RepeatingContainerBase for items of a repeating group. It adds the
        /// item's position, _Index, and overloads SetValues and overrides GetNavigator to use
        /// _XPath[_Index].
        /// </summary>
        private static CodeTypeDeclaration CreateCollectionContainerBaseClass()
        {
            CodeTypeDeclaration repeatingBaseClass = new CodeTypeDeclaration("RepeatingContainerBase");
            repeatingBaseClass.IsClass = true;
            repeatingBaseClass.TypeAttributes = TypeAttributes.Public | TypeAttributes.Abstract;
            repeatingBaseClass.BaseTypes.Add(new CodeTypeReference("ContainerBase"));
            CodeFieldReferenceExpression field_IndexRef;

            CodeMemberField field_Index = new CodeMemberField(IntegerTypeReference, "_Index");
            field_Index.Attributes = MemberAttributes.Family;
            field_IndexRef = new CodeFieldReferenceExpression(null, field_Index.Name);

            // The constructor passes the context and the collection path to ContainerBase and
            // keeps the position separately. The path stays without an index, and accessors add
            // [Index] when they build XPaths.
            CodeConstructor constructor = new CodeConstructor();
            constructor.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            constructor.Parameters.Add(FormParameterDeclaration);
            constructor.Parameters.Add(XPathParameterDeclaration);
            constructor.Parameters.Add(IndexParameterDeclaration);
            constructor.BaseConstructorArgs.Add(FormArgumentReference);
            constructor.BaseConstructorArgs.Add(XPathArgumentReference);
            
            CodeAssignStatement assignIndex = new CodeAssignStatement(field_IndexRef, IndexArgumentReference);
            constructor.Statements.Add(assignIndex);

            CodeMemberProperty indexProperty = new CodeMemberProperty();
            indexProperty.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            indexProperty.Name = "Index";
            indexProperty.Type = IntegerTypeReference;
            indexProperty.Parameters.Add(IndexParameterDeclaration);
            indexProperty.HasGet = true;
            indexProperty.GetStatements.Add(new CodeMethodReturnStatement(field_IndexRef));

            repeatingBaseClass.Members.Add(field_Index);
            repeatingBaseClass.Members.Add(constructor);
            repeatingBaseClass.Members.Add(indexProperty);
            // The repeating SetValues takes an extra index parameter, so it overloads the base
            // method instead of overriding it. The group collection indexer calls this
            // three-argument form.
            repeatingBaseClass.Members.Add(CreateSetValuesMethod(true));
            repeatingBaseClass.Members.Add(CreateGetNavigatorMethod(true));

            return repeatingBaseClass;
        }

        /// <summary>
        /// Emits SetValues, which binds an in-memory container to the form. It stores the context
        /// and path, clears _IsNew and, for repeating items, stores the index. It then uses
        /// reflection over every public property: for each one it reads the backing field
        /// _&lt;Name&gt;. In the repeating version, child containers and collections are bound to
        /// their own paths. Each writable property is then assigned its held value again, which now
        /// goes to the form.
        /// </summary>
        private static CodeMemberMethod CreateSetValuesMethod(bool isRepeating)
        {
            CodeMemberMethod setValuesMethod = new CodeMemberMethod();
            setValuesMethod.Name = "SetValues";
            setValuesMethod.Parameters.Add(FormParameterDeclaration);
            setValuesMethod.Parameters.Add(XPathParameterDeclaration);

            if (isRepeating)
            {
                setValuesMethod.Attributes = MemberAttributes.Public | MemberAttributes.Final;
                setValuesMethod.Parameters.Add(IndexParameterDeclaration);
            }
            else
            {
                // Public without Final is written as virtual by the C# generator, so the
                // collections' two-argument SetValues can override this one.
                setValuesMethod.Attributes = MemberAttributes.Public;
            }

            CodeAssignStatement defaultFormContextAssignment = new CodeAssignStatement(FormContextFieldReference, FormArgumentReference);
            CodeAssignStatement defaultXPathAssignment = new CodeAssignStatement(XPathFieldReference, XPathArgumentReference);
            CodeAssignStatement defaultIsNewAssignmentExpression = new CodeAssignStatement(new CodeFieldReferenceExpression(null, "_IsNew"), new CodePrimitiveExpression(false));
            CodeAssignStatement defaultIndexNewAssignmentExpression = new CodeAssignStatement(IndexFieldReference, IndexArgumentReference);

            // GetType is called on the running object, so reflection sees the concrete container
            // class and the properties generated for it.
            CodeMethodInvokeExpression getType = new CodeMethodInvokeExpression(new CodeThisReferenceExpression(), "GetType");
            CodeVariableDeclarationStatement typeVariable = new CodeVariableDeclarationStatement(new CodeTypeReference(typeof(System.Type).Name), "Type", getType);
            CodeVariableReferenceExpression typeVariableRef = new CodeVariableReferenceExpression(typeVariable.Name);
            
            // The type of the object set here is not necesarily the same as the type of this container and may instead be a different container
            // initialized to a null value. To overcome this we are using reflection to determine the type of the sub-container and the type contained
            // within it and set that value on each container.
            
            CodeMethodInvokeExpression getProperties = new CodeMethodInvokeExpression(typeVariableRef, "GetProperties");
            CodeVariableDeclarationStatement typeProperties = new CodeVariableDeclarationStatement(new CodeTypeReference(typeof(PropertyInfo[]).Name), "Properties", getProperties);
            CodeVariableReferenceExpression typePropertiesRef = new CodeVariableReferenceExpression(typeProperties.Name);

            CodePropertyReferenceExpression typePropertiesLength = new CodePropertyReferenceExpression(typePropertiesRef, "Length");
            CodeVariableDeclarationStatement iLoopVariable = new CodeVariableDeclarationStatement(IntegerTypeReference, "i", new CodePrimitiveExpression(0));
            CodeVariableReferenceExpression iLoopVariableReference = new CodeVariableReferenceExpression(iLoopVariable.Name);
            CodeBinaryOperatorExpression iLoopCheckExpression = new CodeBinaryOperatorExpression(iLoopVariableReference, CodeBinaryOperatorType.LessThan, typePropertiesLength);
            CodeAssignStatement iLoopIncrement = new CodeAssignStatement(iLoopVariableReference, new CodeBinaryOperatorExpression(iLoopVariableReference, CodeBinaryOperatorType.Add, new CodePrimitiveExpression(1)));
            
            // Property names map to field names by the same "_" prefix rule that
            // CreateBackingField uses, e.g. property f gives field _f.
            CodeVariableDeclarationStatement propertyInfoVariable = new CodeVariableDeclarationStatement(new CodeTypeReference(typeof(PropertyInfo).Name), "Property", new CodeIndexerExpression(typePropertiesRef, iLoopVariableReference));
            CodeVariableReferenceExpression propertyInfoVariableRef = new CodeVariableReferenceExpression(propertyInfoVariable.Name);
            CodePropertyReferenceExpression propertyInfoName = new CodePropertyReferenceExpression(propertyInfoVariableRef, "Name");
            CodeBinaryOperatorExpression fieldNameConcat = new CodeBinaryOperatorExpression(new CodePrimitiveExpression("_"), CodeBinaryOperatorType.Add, propertyInfoName);

            CodeTypeReferenceExpression bindingFlagsType = new CodeTypeReferenceExpression(typeof(BindingFlags).Name);
            CodeBinaryOperatorExpression bfInstanceOrNonPublic = new CodeBinaryOperatorExpression(new CodePropertyReferenceExpression(bindingFlagsType, "Instance"), CodeBinaryOperatorType.BitwiseOr, new CodePropertyReferenceExpression(bindingFlagsType, "NonPublic"));
            // Backing fields are private instance fields, so NonPublic and Instance are needed to
            // find them.
            CodeMethodInvokeExpression getField = new CodeMethodInvokeExpression(typeVariableRef, "GetField", fieldNameConcat, bfInstanceOrNonPublic);
            CodeTypeReference fieldInfoTypeReference = new CodeTypeReference(typeof(FieldInfo).Name);
            CodeVariableDeclarationStatement fieldVariable = new CodeVariableDeclarationStatement(fieldInfoTypeReference, "Field", getField);
            CodeVariableReferenceExpression fieldVariableRef = new CodeVariableReferenceExpression(fieldVariable.Name);

            // The held value is read before SetValues changes anything, so it is the value
            // assigned while the object was new.
            CodeMethodInvokeExpression getValue = new CodeMethodInvokeExpression(fieldVariableRef, "GetValue", new CodeThisReferenceExpression());
            CodeVariableDeclarationStatement fieldValueVariable = new CodeVariableDeclarationStatement(new CodeTypeReference(typeof(object)), "FieldValue", getValue);
            CodeVariableReferenceExpression fieldValueVariableRef = new CodeVariableReferenceExpression(fieldValueVariable.Name);

            // The XPath constant name follows the _<Name>XPath rule of CreateXPathField.
            CodeMethodInvokeExpression fieldXPathFormat = new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(StringTypeReference), "Format", new CodePrimitiveExpression("_{0}XPath"), propertyInfoName);
            CodeVariableDeclarationStatement fieldXPathName = new CodeVariableDeclarationStatement(StringTypeReference, "FieldName", fieldXPathFormat);
            CodeVariableReferenceExpression fieldXPathNameRef = new CodeVariableReferenceExpression(fieldXPathName.Name);

            CodeBinaryOperatorExpression bfInstanceOrNonPublicOrStatic = new CodeBinaryOperatorExpression(bfInstanceOrNonPublic, CodeBinaryOperatorType.BitwiseOr, new CodePropertyReferenceExpression(bindingFlagsType, "Static"));
            // Constants are static members, so Static is added to the flags. GetValue with any
            // instance then returns the constant's text.
            CodeMethodInvokeExpression getXPathField = new CodeMethodInvokeExpression(typeVariableRef, "GetField", fieldXPathNameRef, bfInstanceOrNonPublicOrStatic);
            CodeVariableDeclarationStatement xpathFieldVariable = new CodeVariableDeclarationStatement(fieldInfoTypeReference, "XPathField", getXPathField);
            CodeVariableReferenceExpression xpathFieldVariableRef = new CodeVariableReferenceExpression(xpathFieldVariable.Name);

            CodeMethodInvokeExpression getXPathValue = new CodeMethodInvokeExpression(xpathFieldVariableRef, "GetValue", new CodeThisReferenceExpression());
            CodeMethodInvokeExpression xpathValueToString = new CodeMethodInvokeExpression(getXPathValue, "ToString");
            CodeVariableDeclarationStatement xpathVariable = new CodeVariableDeclarationStatement(StringTypeReference, "GroupXPath", xpathValueToString);
            CodeVariableReferenceExpression xpathVariableRef = new CodeVariableReferenceExpression(xpathVariable.Name);

            CodeCastExpression containerBaseCast = new CodeCastExpression(new CodeTypeReference("ContainerBase"), fieldValueVariableRef);
            // Example: _XPath /my:root/my:rows, _Index 2 and the constant /my:g give
            // /my:root/my:rows[2]/my:g as the child's bound path.
            CodeMethodInvokeExpression formatedXPath = new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(StringTypeReference), "Format", new CodePrimitiveExpression("{0}[{1}]{2}"), XPathFieldReference, IndexFieldReference, xpathVariableRef);
            CodeMethodInvokeExpression setValues = new CodeMethodInvokeExpression(containerBaseCast, "SetValues", FormContextFieldReference, formatedXPath);
            
            // FieldType.BaseType is ContainerBase for plain containers and for the closed generic
            // collection types, since both derive from it directly, so both kinds of child are
            // bound.
            CodePropertyReferenceExpression fieldTypeProperty = new CodePropertyReferenceExpression(fieldVariableRef, "FieldType");
            CodePropertyReferenceExpression baseTypeProperty = new CodePropertyReferenceExpression(fieldTypeProperty, "BaseType");
            // A child container that was never set is left as the new element was inserted
            CodeBinaryOperatorExpression fieldValueIsSet = new CodeBinaryOperatorExpression(fieldValueVariableRef, CodeBinaryOperatorType.IdentityInequality, new CodePrimitiveExpression(null));
            // The child's SetValues call is virtual. A collection child runs its own override,
            // which also re-adds its held items.
            CodeBinaryOperatorExpression isContainerBaseCheck = new CodeBinaryOperatorExpression(fieldValueIsSet, CodeBinaryOperatorType.BooleanAnd, new CodeBinaryOperatorExpression(baseTypeProperty, CodeBinaryOperatorType.IdentityEquality, new CodeTypeOfExpression("ContainerBase")));
            CodeConditionStatement isContainerBase = new CodeConditionStatement(isContainerBaseCheck);
            isContainerBase.TrueStatements.Add(fieldXPathName);
            isContainerBase.TrueStatements.Add(xpathFieldVariable);
            isContainerBase.TrueStatements.Add(xpathVariable);
            isContainerBase.TrueStatements.Add(setValues);

            // Only writable properties are replayed. Container and collection properties are
            // get-only and are skipped here, which is why they are bound separately above.
            CodePropertyReferenceExpression canWriteProperty = new CodePropertyReferenceExpression(propertyInfoVariableRef, "CanWrite");
            CodeBinaryOperatorExpression canWriteCheck = new CodeBinaryOperatorExpression(canWriteProperty, CodeBinaryOperatorType.ValueEquality, new CodePrimitiveExpression(true));
            // Emits Properties[i].SetValue(this, FieldValue, null). This runs the generated
            // setter, which stores the value and, now that _IsNew is false, writes it to the form.
            CodeMethodInvokeExpression setValueInvoke = new CodeMethodInvokeExpression(new CodeIndexerExpression(typePropertiesRef, iLoopVariableReference), "SetValue", new CodeThisReferenceExpression(), fieldValueVariableRef, new CodePrimitiveExpression(null));
            CodeConditionStatement canWriteCondition = new CodeConditionStatement(canWriteCheck, new CodeExpressionStatement(setValueInvoke));

            // The child containers are bound before the writable properties of the same pass are
            // replayed, because both steps run inside each pass over the properties.
            CodeIterationStatement recursiveFormAssignmentStatement = new CodeIterationStatement(iLoopVariable, iLoopCheckExpression, iLoopIncrement);
            recursiveFormAssignmentStatement.Statements.Add(propertyInfoVariable);
            recursiveFormAssignmentStatement.Statements.Add(fieldVariable);
            recursiveFormAssignmentStatement.Statements.Add(fieldValueVariable);
            
            if (isRepeating)
            {
                recursiveFormAssignmentStatement.Statements.Add(isContainerBase);
            }

            recursiveFormAssignmentStatement.Statements.Add(canWriteCondition);

            // The context, path and _IsNew are assigned before the loop, because every setter
            // replayed in it reads them.
            setValuesMethod.Statements.Add(defaultFormContextAssignment);
            setValuesMethod.Statements.Add(defaultXPathAssignment);
            setValuesMethod.Statements.Add(defaultIsNewAssignmentExpression);

            // Only set the index for repeating containers
            if (isRepeating)
            {
                setValuesMethod.Statements.Add(defaultIndexNewAssignmentExpression);
            }

            // The property array is fetched once and indexed inside the loop.
            setValuesMethod.Statements.Add(typeVariable);
            setValuesMethod.Statements.Add(typeProperties);
            setValuesMethod.Statements.Add(recursiveFormAssignmentStatement);

            return setValuesMethod;
        }

        /// <summary>
        /// Emits RemoveIndexesFromXPath, which deletes every numeric predicate. Example:
        /// /my:root/my:rows[2]/my:items[1] gives /my:root/my:rows/my:items, the form of key used in
        /// DefaultXml.
        /// </summary>
        private static CodeMemberMethod CreateRemoveIndexesMethod()
        {
            CodeMemberMethod removeIndexesMethod = new CodeMemberMethod();
            removeIndexesMethod.Name = "RemoveIndexesFromXPath";
            removeIndexesMethod.Attributes = MemberAttributes.Family | MemberAttributes.Final;
            removeIndexesMethod.ReturnType = StringTypeReference;
            removeIndexesMethod.Parameters.Add(XPathParameterDeclaration);

            CodeTypeReference regexIndexesTypeReference = new CodeTypeReference(typeof(Regex).Name);
            
            // The pattern matches only digits in brackets, so predicates such as [last()] or
            // filter expressions are kept.
            CodePrimitiveExpression regexIndexesPattern = new CodePrimitiveExpression(@"\[[0-9]+\]");
            CodeMethodReferenceExpression regexIndexesMethod = new CodeMethodReferenceExpression(new CodeTypeReferenceExpression(regexIndexesTypeReference), "Replace");
            CodeMethodInvokeExpression regexIndexesInvokeMethod = new CodeMethodInvokeExpression(regexIndexesMethod, XPathArgumentReference, regexIndexesPattern, new CodePrimitiveExpression(String.Empty));
            CodeMethodReturnStatement regexIndexesInvokeReturn = new CodeMethodReturnStatement(regexIndexesInvokeMethod);

            removeIndexesMethod.Statements.Add(regexIndexesInvokeReturn);

            return removeIndexesMethod;
        }

        /// <summary>
        /// Emits RemoveLastIndexFromXPath, which deletes only the right-most numeric predicate.
        /// Example: /my:a[2]/my:rows[3] gives /my:a[2]/my:rows, and /my:a[2]/my:rows gives
        /// /my:a/my:rows.
        /// </summary>
        private static CodeMemberMethod CreateRemoveLastIndexMethod()
        {
            CodeMemberMethod removeIndexesMethod = new CodeMemberMethod();
            removeIndexesMethod.Name = "RemoveLastIndexFromXPath";
            removeIndexesMethod.Attributes = MemberAttributes.Family | MemberAttributes.Final;
            removeIndexesMethod.ReturnType = StringTypeReference;
            removeIndexesMethod.Parameters.Add(XPathParameterDeclaration);

            CodeTypeReference regexIndexesTypeReference = new CodeTypeReference(typeof(Regex).Name);
            CodeTypeReference regexIndexesOptionsTypeReference = new CodeTypeReference(typeof(RegexOptions).Name);
            CodePrimitiveExpression regexIndexesPattern = new CodePrimitiveExpression(@"\[[0-9]+\]");
            CodePropertyReferenceExpression regexIndexesRightToLeftOption = new CodePropertyReferenceExpression(new CodeTypeReferenceExpression(regexIndexesOptionsTypeReference), "RightToLeft");

            // RightToLeft makes the regex find the last match first, so the count of 1 below
            // removes the right-most index.
            CodeVariableDeclarationStatement regexIndexesVariable = new CodeVariableDeclarationStatement(regexIndexesTypeReference, "MatchIndexes", new CodeObjectCreateExpression(regexIndexesTypeReference, regexIndexesPattern, regexIndexesRightToLeftOption));
            CodeVariableReferenceExpression regexIndexesVariableReference = new CodeVariableReferenceExpression(regexIndexesVariable.Name);

            // Replace with a count of 1 removes a single match, and the result is returned
            // unchanged when there is no index.
            CodeMethodInvokeExpression regexIndexesInvokeMethod = new CodeMethodInvokeExpression(regexIndexesVariableReference, "Replace", XPathArgumentReference, new CodePrimitiveExpression(String.Empty), new CodePrimitiveExpression(1));
            CodeMethodReturnStatement regexIndexesInvokeReturn = new CodeMethodReturnStatement(regexIndexesInvokeMethod);

            removeIndexesMethod.Statements.Add(regexIndexesVariable);
            removeIndexesMethod.Statements.Add(regexIndexesInvokeReturn);

            return removeIndexesMethod;
        }

        /// <summary>
        /// Emits GetNavigator, which returns NodeOperations.GetNavigator for the object's element.
        /// ContainerBase emits a virtual version on _XPath. RepeatingContainerBase overrides it to
        /// use the item's indexed path.
        /// </summary>
        private static CodeMemberMethod CreateGetNavigatorMethod(bool isRepeating)
        {
            CodeMemberMethod getMethod = new CodeMemberMethod();
            getMethod.Name = "GetNavigator";
            getMethod.Attributes = MemberAttributes.Public;

            // The repeating version overrides the base method, so Exists on an item checks that
            // item's own element.
            if (isRepeating)
            {
                getMethod.Attributes |= MemberAttributes.Override;
            }

            getMethod.ReturnType = XPathNavigatorTypeReference;

            CodeExpression xpathExpression;
            if (isRepeating)
            {
                xpathExpression = new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(StringTypeReference), "Format", new CodePrimitiveExpression("{0}[{1}]"), XPathFieldReference, IndexFieldReference);
            }
            else
            {
                xpathExpression = XPathFieldReference;
            }

            // Example: _XPath /my:root/my:rows with _Index 2 gives /my:root/my:rows[2] in the
            // override.
            CodeMethodInvokeExpression selectSingleNode = new CodeMethodInvokeExpression(NodeOperationsReference, "GetNavigator", FormContextFieldReference, xpathExpression);
            CodeMethodReturnStatement selectReturnStatement = new CodeMethodReturnStatement(selectSingleNode);

            getMethod.Statements.Add(selectReturnStatement);

            return getMethod;
        }

        /// <summary>
        /// Emits Exists(), true when GetNavigator() finds the element. Through the virtual call it
        /// respects the repeating override.
        /// </summary>
        private static CodeMemberMethod CreateExistsMethod()
        {
            CodeMemberMethod existsMethod = new CodeMemberMethod();
            existsMethod.Name = "Exists";
            existsMethod.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            existsMethod.ReturnType = BooleanTypeReference;

            CodeMethodInvokeExpression getNavigator = new CodeMethodInvokeExpression(null, "GetNavigator");
            CodeBinaryOperatorExpression nodeIsNotNullCheck = new CodeBinaryOperatorExpression(getNavigator, CodeBinaryOperatorType.IdentityInequality, new CodePrimitiveExpression(null));

            CodeMethodReturnStatement returnValueCheck = new CodeMethodReturnStatement(nodeIsNotNullCheck);

            existsMethod.Statements.Add(returnValueCheck);

            return existsMethod;
        }

        /// <summary>
        /// Private static flag on FormCode holding the outcome of the most recent simple property
        /// read.
        /// </summary>
        private static CodeMemberField CreateLastAccessFailedField()
        {
            CodeMemberField lastAccessFailed = new CodeMemberField(BooleanTypeReference, "_LastAccessFailed");
            lastAccessFailed.Attributes = MemberAttributes.Private | MemberAttributes.Static;

            return lastAccessFailed;
        }

        /// <summary>
        /// Public static LastAccessFailed wraps the flag. Generated getters assign it through the
        /// property, and callers read it after a property access.
        /// </summary>
        private static CodeMemberProperty CreateLastAccessFailedProperty()
        {
            CodeMemberProperty lastAccessFailed = new CodeMemberProperty();
            lastAccessFailed.Name = "LastAccessFailed";
            lastAccessFailed.Attributes = MemberAttributes.Public | MemberAttributes.Static;
            lastAccessFailed.Type = BooleanTypeReference;
            lastAccessFailed.HasGet = true;
            lastAccessFailed.HasSet = true;

            CodeFieldReferenceExpression lastAccessFailedReference = new CodeFieldReferenceExpression(null, "_" + lastAccessFailed.Name);
            lastAccessFailed.GetStatements.Add(new CodeMethodReturnStatement(lastAccessFailedReference));
            lastAccessFailed.SetStatements.Add(new CodeAssignStatement(lastAccessFailedReference, new CodePropertySetValueReferenceExpression()));

            return lastAccessFailed;
        }

        /// <summary>
        /// Private instance _Context on FormCode. It is filled lazily by the Context property and
        /// used directly by nothing else at the root.
        /// </summary>
        private static CodeMemberField CreateContextField()
        {
            CodeMemberField field = new CodeMemberField(IDataSourceContextTypeReference, "_Context");
            field.Attributes = MemberAttributes.Private;

            return field;
        }

        /// <summary>
        /// Emits the Context property, which creates the context on first read and returns the same
        /// instance on every later read.
        /// </summary>
        private static CodeMemberProperty CreateContextProperty()
        {
            CodeMemberProperty contextProperty = new CodeMemberProperty();
            contextProperty.Name = "Context";
            contextProperty.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            contextProperty.Type = IDataSourceContextTypeReference;
            contextProperty.HasGet = true;

            CodeFieldReferenceExpression fieldForContext = new CodeFieldReferenceExpression(null, "_" + contextProperty.Name);
            CodeBinaryOperatorExpression isFieldForContextNull = new CodeBinaryOperatorExpression(fieldForContext, CodeBinaryOperatorType.ValueEquality, new CodePrimitiveExpression(null));
            CodeMethodReturnStatement returnValue = new CodeMethodReturnStatement(fieldForContext);
            // Emits _Context = new FormContext(this), passing the FormCode instance itself. The
            // first read of Context therefore happens on a live form object.
            CodeAssignStatement initializeContext = new CodeAssignStatement(fieldForContext, new CodeObjectCreateExpression(new CodeTypeReference(typeof(FormContext).Name), new CodeThisReferenceExpression()));
            CodeConditionStatement initializeContextCondition = new CodeConditionStatement(isFieldForContextNull);
            initializeContextCondition.TrueStatements.Add(initializeContext);

            contextProperty.GetStatements.Add(initializeContextCondition);
            contextProperty.GetStatements.Add(returnValue);

            return contextProperty;
        }
    }
}
