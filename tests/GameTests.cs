/*
 * Drives a real Game1 frame by frame. Each test gets a fresh game that has already run one frame,
 * then calls tick with mouse and keyboard states built from world coordinates, and checks the
 * game's boxes, its sounds and the pixels of a drawn frame. mouse and pixel invert the
 * pixel-to-world mapping used by tick and the 30 by 22 view. drop spawns one box with a right
 * click and returns it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JelloPhysics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace GelCastle.Tests
{
    /// <summary>
    /// The game as it runs, one frame at a time, with the mouse and keys handed in.
    /// </summary>
    public class GameTests
    {
        class ShownGame : Game1
        {
            internal Color[] frame()
            {
                // Draw renders into the back buffer, whose 800 by 600 pixels are read back for the
                // pixel checks.
                Draw(new GameTime());
                Color[] pixels = new Color[800 * 600];
                GraphicsDevice.GetBackBufferData(pixels);
                return pixels;
            }
        }

        /// <summary>
        /// The colours the tests expect at an eye of a content, tickled and scared face.
        /// </summary>
        static readonly Color contentEye = new Color(40, 170, 40), tickleEye = new Color(250, 200, 0),
                              scaredEye = new Color(240, 240, 255);
        static readonly KeyboardState noKeys = new KeyboardState();

        ShownGame game = new ShownGame();

        // Each game stays referenced: MonoGame cannot restart its audio once a game is disposed, and
        // collecting a game that was not disposed crashes the process.
        static readonly List<Game1> started = new List<Game1>();

        public GameTests()
        {
            started.Add(game);
            // Runs LoadContent and one Update, so the castle, the ground and the music exist
            // before a test starts.
            game.RunOneFrame();
        }

        static MouseState mouse(Vector2 at, bool left = false, bool right = false)
        {
            // The inverse of the cursor mapping in tick, rounded to a whole pixel: world (7.5,
            // 5.5) gives pixel (600, 150). One pixel is 0.0375 units across and about 0.037 units
            // up, so the cursor can miss the target by up to half of that.
            return new MouseState((int)Math.Round(at.X / 15 * 400 + 400), (int)Math.Round(300 - at.Y / 11 * 300), 0,
                                  left ? ButtonState.Pressed : ButtonState.Released, ButtonState.Released,
                                  right ? ButtonState.Pressed : ButtonState.Released,
                                  ButtonState.Released, ButtonState.Released);
        }

        void frames(int count, MouseState m)
        {
            // Every frame gets the same state, so a pressed button counts as a new press on the
            // first frame only.
            for (int i = 0; i < count; i++)
            {
                game.tick(m, noKeys);
            }
        }

        Box drop(float x, float y)
        {
            Box[] before = game.boxes.Keys.ToArray();
            // The right press spawns the box, and the release frame lets the next right press
            // count as new. Both frames also step the physics. Single throws unless exactly one
            // box appeared.
            game.tick(mouse(new Vector2(x, y), right: true), noKeys);
            game.tick(mouse(new Vector2(x, y)), noKeys);
            return game.boxes.Keys.Except(before).Single();
        }

        static Color pixel(Color[] frame, Vector2 at)
        {
            // The same mapping as mouse, but truncated; the row index comes from y.
            return frame[(int)(300 - at.Y / 11 * 300) * 800 + (int)(at.X / 15 * 400 + 400)];
        }

        [Fact]
        public void StartShowsTheGroundWithAFaceAndTheCastleOnItsMiddleAndPlaysMusic()
        {
            Assert.Equal(0, game.castle.getCenter().X, 2);
            Assert.Equal(-6.6, game.castle.getCenter().Y, 1);
            Color[] frame = game.frame();
            Assert.Equal(Color.Gray, pixel(frame, new Vector2(-8, -9)));
            Assert.Equal(Color.Gray, pixel(frame, new Vector2(8, -10.5f)));
            Assert.Equal(Color.Gray, pixel(frame, new Vector2(0, -10.8f)));
            Assert.Equal(contentEye, pixel(frame, new Vector2(2, -9.3f)));
            Assert.Equal(Color.Red, pixel(frame, new Vector2(0.7f, -7)));
            // After the music is stopped by hand, one frame is enough for tick's Play call to
            // start it again.
            Assert.True(game.musicInstance.IsPlaying("music"));
            game.musicInstance.Stop("music");
            frames(1, mouse(Vector2.Zero));
            Assert.True(game.musicInstance.IsPlaying("music"));
        }

        [Fact]
        public void ARightClickDropsABoxThatLandsAndRestsAndBoxesStack()
        {
            Box box = drop(-5, 3);
            Assert.InRange(box.getMass(), 0.5f, 2);
            // Two ticks after the drop, the box has barely moved from y 3.
            Assert.InRange(box.getCenter().Y, 2.9f, 3.1f);
            // 240 frames are 4 s of game time. The box settles at -6.6, the height of the castle's
            // centre.
            frames(240, mouse(Vector2.Zero));
            Vector2 rest = box.getCenter();
            Assert.Equal(-6.6, rest.Y, 1);
            Box onTop = drop(-5, 8);
            frames(240, mouse(Vector2.Zero));
            // The second box rests about 2 units above the first.
            Assert.InRange(onTop.getCenter().Y, -4.75f, -4.5f);
            Vector2 stacked = onTop.getCenter();
            frames(120, mouse(Vector2.Zero));
            // Another 2 s moves it less than 0.02, so the stack is at rest.
            Assert.True(Vector2.Distance(stacked, onTop.getCenter()) < 0.02f);
        }

        [Fact]
        public void ADraggedBoxFollowsTheCursorLaughingAtMostEvery1500msAndFallsWhenReleased()
        {
            Box box = drop(-5, -6.6f);
            frames(30, mouse(Vector2.Zero));
            // Time is set by hand through the shared clock, and the grab at 10 s starts a laugh.
            game.clock.TotalGameTime = TimeSpan.FromSeconds(10);
            frames(1, mouse(box.getCenter(), left: true));
            frames(120, mouse(new Vector2(-4, 2), left: true));
            Assert.True(Vector2.Distance(box.getCenter(), new Vector2(-4, 2)) < 0.5f);
            Assert.True(game.boxes[box].IsPlaying("laugh"));
            game.boxes[box].Stop("laugh");
            // No new laugh starts 1.4 s after the first one, but one does 1.6 s after it: the gap
            // is 1.5 s.
            game.clock.TotalGameTime = TimeSpan.FromSeconds(11.4);
            frames(1, mouse(new Vector2(-4, 2), left: true));
            Assert.False(game.boxes[box].IsPlaying("laugh"));
            game.clock.TotalGameTime = TimeSpan.FromSeconds(11.6);
            frames(1, mouse(new Vector2(-4, 2), left: true));
            Assert.True(game.boxes[box].IsPlaying("laugh"));
            // With the left button released, the box falls back to -6.6 within 4 s.
            frames(240, mouse(new Vector2(-4, 2)));
            Assert.Equal(-6.6, box.getCenter().Y, 1);
        }

        [Fact]
        public void ARightClickWhileHoldingAttachesAnotherBoxAndAgainDetachesIt()
        {
            Box held = drop(-6, -6.6f), other = drop(-3, -6.6f);
            frames(30, mouse(Vector2.Zero));
            frames(1, mouse(held.getCenter(), left: true));
            // Keeping the left button down keeps held, and the right press over other links it and
            // paints it white.
            frames(1, mouse(other.getCenter(), left: true, right: true));
            Assert.Equal(new[] { other }, held.getBoxesFromAttached());
            Assert.Equal(Color.White, pixel(game.frame(), other.getCenter() + new Vector2(0.5f, 0.5f)));
            frames(120, mouse(new Vector2(-6, 0), left: true));
            // Dragging held up to y 0 lifts the linked box above -4 with it.
            Assert.True(other.getCenter().Y > -4);
            frames(1, mouse(other.getCenter(), left: true, right: true));
            Assert.Empty(held.getBoxesFromAttached());
            Assert.Equal(other.getColor(), pixel(game.frame(), other.getCenter() + new Vector2(0.5f, 0.5f)));
            // One frame without the right button makes the next right press new again. That press
            // relinks other, and the release that follows must clear the link and held.
            frames(1, mouse(other.getCenter(), left: true));
            frames(1, mouse(other.getCenter(), left: true, right: true));
            frames(1, mouse(Vector2.Zero));
            Assert.Empty(held.getBoxesFromAttached());
            Assert.Null(game.held);
        }

        [Fact]
        public void FacesAreContentAtRestTickledWhenHeldAndScaredWhenFalling()
        {
            Box resting = drop(-6, -6.6f), held = drop(-3, -6.6f);
            frames(30, mouse(Vector2.Zero));
            frames(1, mouse(held.getCenter(), left: true));
            Box falling = drop(5, 8);
            // The box stays held through the 20 frames in which the third box falls from y 8.
            frames(20, mouse(held.getCenter(), left: true));
            Color[] frame = game.frame();
            Vector2 eye = new Vector2(0.25f, 0);
            Assert.Equal(contentEye, pixel(frame, resting.getCenter() + eye));
            Assert.Equal(tickleEye, pixel(frame, held.getCenter() + eye));
            Assert.Equal(scaredEye, pixel(frame, falling.getCenter() + eye));
        }

        [Fact]
        public void FourEqualBoxesInABlockMergeOnceThePlayerHasMovedOne()
        {
            Box[] block = { drop(-6, -6.6f), drop(-4, -6.6f), drop(-6, -4.6f), drop(-4, -4.6f) };
            frames(60, mouse(Vector2.Zero));
            // Stacked as a block but untouched, the four boxes do not merge.
            Assert.Equal(4, game.boxes.Count);
            Assert.InRange(block[3].getCenter().Y, -4.75f, -4.5f);
            int[] ids = block.Select(b => game.boxes[b].Uuid).ToArray();
            // A grab and a release are enough to count as moving one box. Afterwards one box is
            // left, block[2] at size 2. The other three sound instances are gone, so removing them
            // again throws.
            frames(1, mouse(block[3].getCenter(), left: true));
            frames(1, mouse(block[3].getCenter()));
            Box merged = Assert.Single(game.boxes.Keys);
            Assert.Same(block[2], merged);
            Assert.Equal(2, merged.getSize());
            Assert.All(new[] { ids[0], ids[1], ids[3] },
                       id => Assert.Throws<InvalidOperationException>(() => game.fx.RemoveSoundInstance(id)));
            HSLColor before = new HSLColor(merged.getColor().R, merged.getColor().G, merged.getColor().B);
            // The pixel is sampled at 1.3 from the centre, inside the doubled box, and compared in
            // HSL with getColor.
            Color shown = pixel(game.frame(), merged.getCenter() + new Vector2(1.3f, 1.3f));
            HSLColor after = new HSLColor(shown.R, shown.G, shown.B);
            // The step lighter is below what 8-bit colour shows; the step less saturated is not.
            Assert.Equal(before.Hue, after.Hue, 1.5);
            Assert.True(after.Saturation < before.Saturation && after.Luminosity >= before.Luminosity);
        }

        [Fact]
        public void ABoxReleasedOnTheCastleSinksIntoItAndTheCastleAndGroundGrow()
        {
            // The box is dropped close enough to the castle that releasing it starts a feed.
            Box box = drop(-2.05f, -6.6f);
            frames(10, mouse(Vector2.Zero));
            float castleSize = game.castle.getSize(), groundWidth = game.ground.getScale().X;
            frames(1, mouse(box.getCenter(), left: true));
            frames(1, mouse(box.getCenter()));
            // The release frame sets the counter to 1, and 28 more frames bring it to 29: the box
            // has shrunk but is still there. The next frame reaches 30 and removes it.
            frames(28, mouse(Vector2.Zero));
            Assert.True(box.getSize() < 0.5f);
            Assert.Contains(box, game.boxes.Keys);
            frames(1, mouse(Vector2.Zero));
            Assert.DoesNotContain(box, game.boxes.Keys);
            float growth = game.castle.getSize() - castleSize;
            // The growth must be at most mass / (1 + size * size); for example, mass 1 and size 1
            // allow up to 0.5.
            Assert.InRange(growth, 0.1f, box.getMass() / (1 + castleSize * castleSize));
            // The ground's X scale grows by exactly the castle's gain.
            Assert.Equal(groundWidth + growth, game.ground.getScale().X, 4);
            frames(60, mouse(Vector2.Zero));
            // The castle's centre stays its size above y -7.6, so at size 1 it is at -6.6, as at
            // the start.
            Assert.Equal(-7.6f + game.castle.getSize(), game.castle.getCenter().Y, 1);
        }

        [Fact]
        public void ABoxTurnedInsideOutIsRemoved()
        {
            Box box = drop(-5, 3);
            FallingBody body = box.getBody();
            Vector2 corner = body.getPointMass(1).Position;
            // Swapping corners 1 and 3 reverses the order of the points, which turns the box
            // inside out.
            body.getPointMass(1).Position = body.getPointMass(3).Position;
            body.getPointMass(3).Position = corner;
            frames(1, mouse(Vector2.Zero));
            Assert.DoesNotContain(box, game.boxes.Keys);
        }

        [Fact]
        public void PFreezesPhysicsAndInputAndPausesTheMusicUntilPressedAgain()
        {
            Box box = drop(-5, 3);
            game.boxes[box].Play("laugh");
            // While paused, the music and the box's laugh stop, and neither the right click nor
            // the physics changes anything.
            game.tick(mouse(Vector2.Zero), new KeyboardState(Keys.P));
            Assert.False(game.musicInstance.IsPlaying("music"));
            Assert.False(game.boxes[box].IsPlaying("laugh"));
            Vector2 frozen = box.getCenter();
            frames(1, mouse(new Vector2(5, 3), right: true));
            frames(10, mouse(Vector2.Zero));
            Assert.Equal(frozen, box.getCenter());
            Assert.Single(game.boxes);
            // The frames in between carried no keys, so this P counts as a new press, and the
            // unpausing tick steps the physics at once.
            game.tick(mouse(Vector2.Zero), new KeyboardState(Keys.P));
            Assert.True(game.musicInstance.IsPlaying("music"));
            Assert.NotEqual(frozen, box.getCenter());
        }

        [Fact]
        public void EscapeStopsAllSoundRemovesTheMusicAndExits()
        {
            Box box = drop(-5, 3);
            game.boxes[box].Play("laugh");
            game.tick(mouse(Vector2.Zero), new KeyboardState(Keys.Escape));
            // The next RunOneFrame lets the exit go through, and with it OnExiting.
            game.RunOneFrame();
            Assert.False(game.boxes[box].IsPlaying("laugh"));
            Assert.False(game.musicInstance.IsPlaying("music"));
            // Removing id 1 from the music manager must now throw, as the test expects of the
            // music instance removed at exit.
            Assert.Throws<InvalidOperationException>(() => game.music.RemoveSoundInstance(1));
        }

        [Fact]
        public void ABoxColourRunsFromRedAtMaxMassToCyanAtHalfOfIt()
        {
            World world = new World();
            // These boxes have no faces or sound and live in their own world: a mass at the
            // maximum gives red, and half of it gives cyan.
            Assert.Equal(Color.Red, new Box(world, 2, 2, 600, 20, Vector2.Zero, 0, 1, null, null, null, null, null, null,
                                            null, new GameTime()).getColor());
            Assert.Equal(Color.Cyan, new Box(world, 1, 2, 600, 20, Vector2.Zero, 0, 1, null, null, null, null, null, null,
                                             null, new GameTime()).getColor());
        }
    }
}
