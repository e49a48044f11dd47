/*
 * Generates the C# source of a partial FormCode class for an InfoPath form, using CodeDOM. Build
 * gathers NodeInfo for every schema node through FormInfo and resets the two static fields that
 * the Add methods write into. AddFields then adds an XPath constant per value node. AddProperties
 * adds either a typed property or, for repeating nodes, a nested collection class with an indexer
 * and a Count. GenerateCSharpCode finally writes the unit to disk. The generated accessors read
 * and write through NodeOperations.TryGetValue and SetValue, so the text formats used there decide
 * what the properties store.
 */
using System;
using System.Collections.Generic;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Xml.Schema;
using System.Xml.XPath;
using System.IO;
using Microsoft.Office.InfoPath;
using System.Reflection;

namespace InfoPathHelpers
{
    public static class PropertyGenerator
    {
        /// <summary>
        /// Shared CodeDOM unit and class for the current Build; each Build call replaces both
        /// before any Add method runs.
        /// </summary>
        private static CodeCompileUnit _TargetUnit;
        private static CodeTypeDeclaration _TargetClass;

        public static void Build(XmlFormHostItem form, Dictionary<string, Type> customTypeMapping)
        {
            List<NodeInfo> nodeInfo = FormInfo.GetAllNodeInfo(form);
            // The output path comes from the working directory. For example, ...\Project\bin\Debug
            // becomes ...\Project\FormCode.Properties.cs, which assumes the process runs from the
            // project's bin\Debug folder.
            string fileName = Directory.GetCurrentDirectory().Replace("bin\\Debug", "FormCode.Properties.cs");

            _TargetUnit = new CodeCompileUnit();
            // The form's own namespace is used, and together with the fixed name FormCode and
            // IsPartial, the generated members join a form class of that name.
            CodeNamespace ns = new CodeNamespace(form.GetType().Namespace);
            ns.Imports.Add(new CodeNamespaceImport("System"));
            ns.Imports.Add(new CodeNamespaceImport("System.Xml.XPath"));
            ns.Imports.Add(new CodeNamespaceImport("InfoPathHelpers"));
            ns.Imports.Add(new CodeNamespaceImport("Microsoft.Office.InfoPath"));

            _TargetClass = new CodeTypeDeclaration("FormCode");
            _TargetClass.IsClass = true;
            _TargetClass.IsPartial = true;
            _TargetClass.TypeAttributes = TypeAttributes.Public;
            ns.Types.Add(_TargetClass);

            _TargetUnit.Namespaces.Add(ns);
            // Constants are added before properties. Every generated property refers to its
            // constant "_" + LocalName by name, for simple and repeating nodes alike.
            AddFields(nodeInfo);
            AddProperties(nodeInfo, customTypeMapping);
            GenerateCSharpCode(fileName);
        }

        private static void AddFields(List<NodeInfo> nodeInfo)
        {
            foreach (var node in nodeInfo)
            {
                // Groups and choice groups hold no value, so they get neither a constant nor a
                // property.
                if (node.InfoPathType == InfoPathNodeType.Group || node.InfoPathType == InfoPathNodeType.ChoiceGroup)
                {
                    continue;
                }

                CodeMemberField field = new CodeMemberField();
                // Each field is emitted as a private const string holding the node's absolute
                // XPath. Generated getters, setters and collection classes all select the node by
                // this constant.
                field.Attributes = MemberAttributes.Private | MemberAttributes.Const;
                field.Name = "_" + node.LocalName;
                field.Type = new CodeTypeReference(typeof(string));
                field.InitExpression = new CodePrimitiveExpression(node.XPath);
                _TargetClass.Members.Add(field);
            }
        }

        private static void AddProperties(List<NodeInfo> nodeInfo, Dictionary<string, Type> customTypeMapping)
        {
            Type nodeType;
            foreach (var node in nodeInfo)
            {
                if (node.InfoPathType == InfoPathNodeType.Group || node.InfoPathType == InfoPathNodeType.ChoiceGroup)
                {
                    continue;
                }

                // A caller mapping keyed by LocalName overrides the schema type. The mapped type
                // must be string, an enum, bool, or a type with a static TryParse, or the
                // generated getter throws InvalidOperationException at run time.
                if (customTypeMapping.ContainsKey(node.LocalName))
                {
                    nodeType = customTypeMapping[node.LocalName];
                }
                else
                {
                    // Only three schema types map to non-string types. For example, an empty int
                    // field reads back as 0, because int.TryParse fails and the default is
                    // returned.
                    nodeType = GetCLRType(node.XmlType);
                }

                if (node.IsRepeating)
                {
                    AddIndexedProperty(node, nodeType);
                }
                else
                {
                    AddSimpleProperty(node, nodeType);
                }
            }
        }

        private static void AddIndexedProperty(NodeInfo node, Type nodeType)
        {
            // A node named Item yields class ItemCollection, property Items and backing field
            // _Items, which leaves the XPath constant _Item distinct.
            string collectionClassName = node.LocalName + "Collection";
            string collectionPropertyName = node.LocalName + "s";

            AddCollectionClass(node, nodeType, collectionClassName);

            CodeMemberField field = new CodeMemberField();
            field.Name = "_" + collectionPropertyName;
            field.Type = new CodeTypeReference(collectionClassName);
            field.Attributes = MemberAttributes.Private;
            _TargetClass.Members.Add(field);

            CodeMemberProperty property = new CodeMemberProperty();
            property.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            property.Name = collectionPropertyName;
            property.HasGet = true;
            property.Type = field.Type;
            CodeFieldReferenceExpression fieldRef = new CodeFieldReferenceExpression(null, field.Name);
            // The generated getter creates the collection on first access, passing the form
            // instance, and caches it in the backing field.
            CodeBinaryOperatorExpression fieldIsNull = new CodeBinaryOperatorExpression(fieldRef, CodeBinaryOperatorType.IdentityEquality, new CodePrimitiveExpression(null));
            CodeConditionStatement condition = new CodeConditionStatement(fieldIsNull, new CodeStatement[]{new CodeAssignStatement(fieldRef,
                new CodeObjectCreateExpression(
                    new CodeTypeReference(collectionClassName),
                    new CodeExpression[]{new CodeThisReferenceExpression()}))});

            CodeMethodReturnStatement returnResult = new CodeMethodReturnStatement(fieldRef);


            property.GetStatements.Add(condition);
            property.GetStatements.Add(returnResult);
            _TargetClass.Members.Add(property);
        }

        private static void AddCollectionClass(NodeInfo node, Type nodeType, string className)
        {
            string formFieldName = "_Form";

            CodeTypeDeclaration classDec = new CodeTypeDeclaration(className);
            classDec.IsClass = true;
            
            // Form field and constructor
            CodeMemberField formField = new CodeMemberField(new CodeTypeReference(typeof(XmlFormHostItem)), formFieldName);
            formField.Attributes = MemberAttributes.Private;

            CodeConstructor constructor = new CodeConstructor();
            constructor.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            constructor.Parameters.Add(new CodeParameterDeclarationExpression(new CodeTypeReference(typeof(XmlFormHostItem)), "form"));
            constructor.Statements.Add(new CodeAssignStatement(
                new CodeFieldReferenceExpression(null, formFieldName),
                new CodeArgumentReferenceExpression("form")
            ));

            // Get Field and Namespace Manager
            CodeFieldReferenceExpression formMemberFieldRef = new CodeFieldReferenceExpression(null, formField.Name);
            // The bare name resolves to the outer class's XPath constant, because the collection
            // class is nested inside FormCode.
            CodeFieldReferenceExpression fieldRef = new CodeFieldReferenceExpression(null, "_" + node.LocalName);
            CodeFieldReferenceExpression mainDataSourceRef = new CodeFieldReferenceExpression(formMemberFieldRef, "MainDataSource");
            CodeFieldReferenceExpression namespaceManagerRef = new CodeFieldReferenceExpression(formMemberFieldRef, "NamespaceManager");
            // Every access creates a fresh navigator from the main data source root, so the
            // accessors hold no navigator between calls.
            CodeMethodInvokeExpression rootGetExpr = new CodeMethodInvokeExpression(mainDataSourceRef, "CreateNavigator");
            
            // Find Node Value -- Return Field.Value
            CodeMemberProperty property = new CodeMemberProperty();
            property.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            // CodeDOM emits a property named Item that has parameters as a C# indexer, this[int
            // index].
            property.Name = "Item";
            property.HasGet = true;
            // CodeDOM's HasSet also reports true once SetStatements is non-empty, so the setter
            // built below is still emitted.
            property.HasSet = false;
            property.Type = new CodeTypeReference(nodeType);
            property.Parameters.Add(new CodeParameterDeclarationExpression(new CodeTypeReference(typeof(int)), "index"));

            // The index goes straight into an XPath predicate, which is 1-based: index 1 selects
            // the first occurrence, as in "{xpath}[1]".
            CodeMethodInvokeExpression getFieldStringExpr = new CodeMethodInvokeExpression(new CodeMethodReferenceExpression(new CodeTypeReferenceExpression(typeof(string)), "Format"),
                new CodePrimitiveExpression("{0}[{1}]"),
                fieldRef,
                new CodeArgumentReferenceExpression("index"));

            CodeMethodInvokeExpression getFieldExpr = new CodeMethodInvokeExpression(rootGetExpr, "SelectSingleNode",
                getFieldStringExpr,
                namespaceManagerRef);

            CodeVariableDeclarationStatement getValue = new CodeVariableDeclarationStatement(
                property.Type,
                "Value");

            CodeVariableReferenceExpression getValueRef = new CodeVariableReferenceExpression("Value");

            // Node Operations
            CodeMethodInvokeExpression tryGetValue = new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(typeof(NodeOperations)),
                "TryGetValue", getFieldExpr, new CodeDirectionExpression(FieldDirection.Out, getValueRef));

            // The result of TryGetValue is discarded, so a missing or unparseable entry reads as
            // default of the node type.
            property.GetStatements.Add(getValue);
            property.GetStatements.Add(tryGetValue);
            property.GetStatements.Add(new CodeMethodReturnStatement(getValueRef));
           
            // Save or Create Node -- Field.Value = value

            // Find Node
            CodeVariableDeclarationStatement declareNode = new CodeVariableDeclarationStatement(
                new CodeTypeReference(typeof(XPathNavigator)),
                "Field");

            CodeVariableReferenceExpression declareNodeReference = new CodeVariableReferenceExpression("Field");

            // this.Count is re-evaluated wherever the generated code uses it, so it reflects
            // elements already appended earlier in the same setter.
            CodePropertyReferenceExpression lastIndex = new CodePropertyReferenceExpression(new CodeThisReferenceExpression(), "Count");

            CodeMethodInvokeExpression getLastFieldStringExpr = new CodeMethodInvokeExpression(new CodeMethodReferenceExpression(new CodeTypeReferenceExpression(typeof(string)), "Format"),
                new CodePrimitiveExpression("{0}[{1}]"),
                fieldRef,
                lastIndex);

            CodeMethodInvokeExpression findLastField = new CodeMethodInvokeExpression(rootGetExpr, "SelectSingleNode",
                   getLastFieldStringExpr,
                    namespaceManagerRef);

            CodeAssignStatement findField = new CodeAssignStatement(declareNodeReference, getFieldExpr);
            CodeAssignStatement findLastFieldStatement = new CodeAssignStatement(declareNodeReference, findLastField);
            CodePropertyReferenceExpression prefix = new CodePropertyReferenceExpression(declareNodeReference, "Prefix");
            CodePropertyReferenceExpression localName = new CodePropertyReferenceExpression(declareNodeReference, "LocalName");
            CodePropertyReferenceExpression namespaceUri = new CodePropertyReferenceExpression(declareNodeReference, "NamespaceURI");
            // This inserts an empty sibling with the current Field's prefix, local name and
            // namespace. Field stays on the original node, so the following MoveToNext steps onto
            // the new one.
            CodeMethodInvokeExpression createNode = new CodeMethodInvokeExpression(declareNodeReference, "InsertElementAfter",
                prefix,
                localName,
                namespaceUri,
                new CodePrimitiveExpression(null));
            CodeMethodInvokeExpression moveNext = new CodeMethodInvokeExpression(declareNodeReference, "MoveToNext");
            // Each padding element is set empty, and gets xsi:nil when the node is nillable, as
            // that flag is fixed at generation time.
            CodeMethodInvokeExpression setEmptyValue = new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(typeof(NodeOperations)),
                "SetValue",
                declareNodeReference,
                new CodePropertyReferenceExpression(new CodeTypeReferenceExpression(typeof(string)), "Empty"),
                new CodePrimitiveExpression(node.IsNillable));
            CodeMethodInvokeExpression setValue = new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(typeof(NodeOperations)),
                "SetValue",
                declareNodeReference,
                new CodePropertySetValueReferenceExpression(),
                new CodePrimitiveExpression(node.IsNillable));

            CodeVariableDeclarationStatement setI = new CodeVariableDeclarationStatement(
                new CodeTypeReference(typeof(int)),
                "i",
                lastIndex);

            CodeBinaryOperatorExpression testI = new CodeBinaryOperatorExpression(new CodeVariableReferenceExpression("i"),
                CodeBinaryOperatorType.IdentityInequality, new CodeArgumentReferenceExpression("index"));
            
            CodeAssignStatement stepI = new CodeAssignStatement(new CodeVariableReferenceExpression("i"), new CodeBinaryOperatorExpression(new CodeVariableReferenceExpression("i"),
               CodeBinaryOperatorType.Add, new CodePrimitiveExpression(1)));

            // This emits for (int i = this.Count; i != index; i = i + 1), appending one sibling
            // per step after the current last node.
            CodeIterationStatement insertSiblings = new CodeIterationStatement(setI, testI, stepI);
            insertSiblings.Statements.Add(createNode);
            insertSiblings.Statements.Add(moveNext);
            insertSiblings.Statements.Add(setEmptyValue);

            // When more entries exist than index, the entry is selected directly. When index
            // equals Count, the else branch selects the last entry and the loop adds nothing.
            CodeBinaryOperatorExpression greaterThan = new CodeBinaryOperatorExpression(lastIndex, CodeBinaryOperatorType.GreaterThan, new CodeArgumentReferenceExpression("index"));
            CodeConditionStatement nodeIsSet = new CodeConditionStatement(greaterThan, new CodeStatement[]{
                findField
            });

            // With no field in the form yet, the first one is appended to its parent
            CodeConditionStatement insertFirstField = new CodeConditionStatement(new CodeBinaryOperatorExpression(declareNodeReference, CodeBinaryOperatorType.IdentityEquality, new CodePrimitiveExpression(null)),
                new CodeExpressionStatement(new CodeMethodInvokeExpression(new CodeMethodInvokeExpression(rootGetExpr, "SelectSingleNode", new CodePrimitiveExpression(node.XPath.Remove(node.XPath.LastIndexOf('/'))), namespaceManagerRef),
                    "AppendChild", new CodePrimitiveExpression(node.DefaultElementXml))),
                findLastFieldStatement);

            // Trace for Count 0 and index 2: selecting [0] gives null, so the first element is
            // appended and Field becomes item[1]. The loop starts at 1 and inserts item 2. The
            // value is then written to item 2.
            nodeIsSet.FalseStatements.Add(findLastFieldStatement);
            nodeIsSet.FalseStatements.Add(insertFirstField);
            nodeIsSet.FalseStatements.Add(insertSiblings);

            property.SetStatements.Add(declareNode);
            property.SetStatements.Add(nodeIsSet);
            property.SetStatements.Add(setValue);
            
            // Count -- Select(Field, Namespace).Count

            CodeMemberProperty countProperty = new CodeMemberProperty();
            countProperty.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            countProperty.Name = "Count";
            countProperty.HasGet = true;
            countProperty.Type = new CodeTypeReference(typeof(int));

            // Count is the number of nodes anywhere in the main data source that match the XPath
            // constant.
            CodeMethodInvokeExpression selectCall = new CodeMethodInvokeExpression(rootGetExpr, "Select",
                fieldRef, 
                namespaceManagerRef);

            CodePropertyReferenceExpression selectLength = new CodePropertyReferenceExpression(selectCall, "Count");

            CodeMethodReturnStatement returnCount = new CodeMethodReturnStatement(selectLength);
 
            countProperty.GetStatements.Add(returnCount);

            classDec.Members.Add(formField);
            classDec.Members.Add(constructor);
            classDec.Members.Add(property);
            classDec.Members.Add(countProperty);
           _TargetClass.Members.Add(classDec);
        }

        private static void AddSimpleProperty(NodeInfo node, Type nodeType)
        {
            CodeMemberProperty property = new CodeMemberProperty();
            property.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            property.Name = node.LocalName;
            property.HasGet = true;
            property.HasSet = true;
            property.Type = new CodeTypeReference(nodeType);
            property.Comments.Add(new CodeCommentStatement("Gets or sets the " + node.LocalName + " field."));

            // Simple properties go through the form's own MainDataSource and NamespaceManager on
            // this, with no nested class.
            CodeFieldReferenceExpression dataSourceRef = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), "MainDataSource");
            CodeFieldReferenceExpression namespaceManagerRef = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), "NamespaceManager");
            CodeMethodInvokeExpression rootNavigator = new CodeMethodInvokeExpression(dataSourceRef, "CreateNavigator");
            CodeMethodInvokeExpression getFieldExpr = new CodeMethodInvokeExpression(rootNavigator, "SelectSingleNode",
                new CodeFieldReferenceExpression(null, "_" + node.LocalName),
                namespaceManagerRef);

            CodeVariableDeclarationStatement getValue = new CodeVariableDeclarationStatement(
                property.Type,
                "Value");

            CodeVariableReferenceExpression getValueRef = new CodeVariableReferenceExpression("Value");

            CodeMethodInvokeExpression tryGetValue = new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(typeof(NodeOperations)),
                "TryGetValue", getFieldExpr, new CodeDirectionExpression(FieldDirection.Out, getValueRef));

            property.GetStatements.Add(getValue);
            property.GetStatements.Add(tryGetValue);
            property.GetStatements.Add(new CodeMethodReturnStatement(getValueRef));


            // The setter re-selects the node on each call and writes through SetValue with the
            // nillable flag fixed at generation time.
            CodeMethodInvokeExpression setValueExpression = new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(typeof(NodeOperations)),
                "SetValue", getFieldExpr,
                new CodePropertySetValueReferenceExpression(),
                new CodePrimitiveExpression(node.IsNillable));

            property.SetStatements.Add(setValueExpression);

           
            
            _TargetClass.Members.Add(property);
        }

        private static void GenerateCSharpCode(string fileName)
        {
            CodeDomProvider provider = CodeDomProvider.CreateProvider("CSharp");
            CodeGeneratorOptions options = new CodeGeneratorOptions();
            // The "C" bracing style puts every opening brace on its own line.
            options.BracingStyle = "C";
            // StreamWriter overwrites any existing file at this path.
            using (StreamWriter sourceWriter = new StreamWriter(fileName))
            {
                provider.GenerateCodeFromCompileUnit(
                    _TargetUnit, sourceWriter, options);
            }
        }

        internal static Type GetCLRType(XmlTypeCode xmlType)
        {
            switch (xmlType)
            {
                case XmlTypeCode.Boolean:
                    return typeof(Boolean);
                case XmlTypeCode.DateTime:
                    return typeof(DateTime);

                case XmlTypeCode.Integer:
                    return typeof(int);

                default:
                    return typeof(string);
            }
        }
    }
}
