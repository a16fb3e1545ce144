/*
 * Declares a sample behaviour over a data type that adds nothing to DXBehaviourData, built from
 * constant-result leaves and the composite builders. Test creates the behaviour and assigns its
 * data but never runs it.
 */
namespace CyvaNex
{
    using System;

    internal class MyTestData : DXBehaviourData
    {
    }
    internal class TestBehaviour : DXBehaviour<MyTestData>
    {
        public static DXNode<MyTestData> LifeGreaterThan(int life)
        {
            // The life argument is unused, and the wrapped function returns Success.
            return (DXNode<MyTestData>)new Func<MyTestData, IARes>(d =>
            {
                return IARes.Success;
            });
        }

        /// <summary>
        /// These must stay above TestSequence and TestPredicate, because static field initializers
        /// run in textual order and a leaf declared later would still be null when those trees are
        /// built.
        /// </summary>
        public static DXNode<MyTestData> AlwaysSuccess = new DXNode<MyTestData>("AlwaysSuccess", d => { return IARes.Success; });
        public static DXNode<MyTestData> AlwaysFail = new DXNode<MyTestData>("AlwaysFail", d => { return IARes.Fail; });
        public static DXNode<MyTestData> AlwaysRunning = new DXNode<MyTestData>("AlwaysRunning", d => { return IARes.Running; });

        public static DXNode<MyTestData> TestSequence = Repeat(AlwaysSuccess, 5) & AlwaysFail;
        public static DXNode<MyTestData> TestPredicate = MemSequence(AlwaysSuccess, !AlwaysFail, AlwaysRunning);
        /// <summary>
        /// Root returns this tree, which is the MemSequence held in TestPredicate.
        /// </summary>
        public static DXNode<MyTestData> Behaviour = TestPredicate;

        public override DXNode<MyTestData> Root
        {
            get { return Behaviour; }
        }

        public static void Test()
        {
            MyTestData d = new MyTestData();

            TestBehaviour test = new TestBehaviour();
            test.Data = d;

            DXNode<MyTestData> test2 = LifeGreaterThan(5);
            test2 = LifeGreaterThan(5);
            _ = AlwaysFail;
            _ = AlwaysFail;
        }
    }
}
