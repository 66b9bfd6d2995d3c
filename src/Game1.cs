/*
 * Runs the gel castle game: each Update copies the time into a clock shared with every box, then
 * tick reads keys and mouse, grabs, links, releases and spawns boxes, steps the world and applies
 * the rules, and Draw paints bodies first and faces over them. The boxes dictionary pairs each box
 * with its own sound instance, and feeding counts the frames each box released on the castle has
 * spent sinking into it. Boxes leave play only through applyRules, which merges blocks, finishes
 * feeds and marks inverted boxes, then removes every marked box from the world, the sound manager
 * and the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GelCastle.Sound;
using JelloPhysics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace GelCastle
{
    /// <summary>
    /// The ground, the castle on its middle and the boxes that the player drops, drags, groups,
    /// merges and feeds to the castle.
    /// </summary>
    class Game1 : Game
    {
        /// <summary>
        /// Spawned boxes get a mass in [0.5, 2). This is also handed to each Box as its maximum
        /// mass; the colour test shows a box of this mass drawn red and one of half of it cyan.
        /// </summary>
        const float maxMass = 2.0f;
        const float edgeK = 1000.0f;
        const float edgeDamp = 40.0f;
        const int substeps = 10;
        /// <summary>
        /// A fed box sinks for 30 ticks, half a second at 60 ticks per second. Each tick it adds 4
        /// * mass / 30 to growCenter, so 4 * mass in total.
        /// </summary>
        const int feedFrames = 30;

        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;
        BasicEffect effect;
        float zoom = 1.0f;
        // contentEye, tickleEye, scaredEye, contentMouth, tickleMouth, scaredMouth
        Texture2D[] faces;

        World world;
        internal GroundBody ground;
        internal Box castle;
        /// <summary>
        /// Castle size when the last feed finished; each finished feed widens the ground by the
        /// castle's gain over this value.
        /// </summary>
        float castleBuilt = 1.0f;
        internal Dictionary<Box, FXInstance> boxes = new Dictionary<Box, FXInstance>();
        Dictionary<Box, int> feeding = new Dictionary<Box, int>();
        internal Box held;
        bool paused;
        internal GameTime clock = new GameTime();
        Random rand = new Random();
        MouseState lastMouse;
        KeyboardState lastKeys;

        AudioEngine engine;
        internal FXManager fx;
        internal MusicManager music;
        internal MusicInstance musicInstance;

        public Game1()
        {
            graphics = new GraphicsDeviceManager(this);
            graphics.PreferredBackBufferWidth = 800;
            graphics.PreferredBackBufferHeight = 600;
            IsMouseVisible = true;
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);
            effect = new BasicEffect(GraphicsDevice);
            effect.VertexColorEnabled = true;
            // A 30 by 22 view centred on the origin, the same span as the world limits and the
            // cursor mapping in tick.
            effect.Projection = Matrix.CreateOrthographic(30 * zoom, 22 * zoom, -1, 1);
            string[] names = { "contentEye", "tickleEye", "scaredEye", "contentMouth", "tickleMouth", "scaredMouth" };
            // The array order fixes the faces: newBox passes all six in the listed order, and the
            // ground gets the content eye and mouth.
            faces = names.Select(n => Texture2D.FromFile(GraphicsDevice, "Content/" + n + ".png")).ToArray();

            engine = new AudioEngine("Content/GelCastle.xgs");
            fx = new FXManager(engine);
            fx.RegisterWaveBank("Content/sfx.xwb", false);
            fx.RegisterSoundBank("Content/sfx.xsb");
            music = new MusicManager(engine);
            // DesktopGL cannot play from a streaming wave bank, so the music bank is loaded whole.
            music.RegisterWaveBank("Content/music.xwb", false);
            music.RegisterSoundBank("Content/music.xsb");
            musicInstance = music.MakeNewInstance();

            world = new World();
            world.setWorldLimits(new Vector2(-15, -11), new Vector2(15, 11));
            // Mass 0 makes the castle immovable, like the ground.
            castle = newBox(Vector2.Zero, 0, fx.MakeNewInstance());
            castle.growCenter(0);
            // The ground is built from the castle's shape, so the castle has to exist first.
            ground = new GroundBody(world, castle.getShape(), 0, new Vector2(0, -9.3f), 0, new Vector2(10, 1.7f),
                                    faces[0], faces[3]);
        }

        Box newBox(Vector2 pos, float mass, FXInstance sound)
        {
            return new Box(world, mass, maxMass, edgeK, edgeDamp, pos, 0, 1,
                           faces[0], faces[1], faces[2], faces[3], faces[4], faces[5], sound, clock);
        }

        protected override void Update(GameTime gameTime)
        {
            // Boxes hold this same GameTime object (see newBox), so this one update reaches them
            // all; tests set it directly instead.
            clock.TotalGameTime = gameTime.TotalGameTime;
            tick(Mouse.GetState(), Keyboard.GetState());
            engine.Update();
            base.Update(gameTime);
        }

        /// <summary>
        /// One frame of the game: keys, mouse, physics and the rules.
        /// </summary>
        internal void tick(MouseState mouse, KeyboardState keys)
        {
            // Escape is checked before the pause, so it works while paused too.
            if (keys.IsKeyDown(Keys.Escape))
            {
                Exit();
                return;
            }
            if (keys.IsKeyDown(Keys.P) && !lastKeys.IsKeyDown(Keys.P))
            {
                paused = !paused;
                if (paused)
                {
                    musicInstance.Pause("music");
                    fx.StopAll();
                }
                else
                {
                    musicInstance.Resume("music");
                }
            }
            // This is stored before the paused return. Otherwise, while paused, the P still held
            // from the pausing press would stay in lastKeys, and the next press would never count
            // as new.
            lastKeys = keys;
            if (paused)
            {
                return;
            }
            // Starts the music, and again whenever it has ended.
            musicInstance.Play("music");

            // Pixel to world units: for example, mouse (600, 150) gives (7.5, 5.5), and the screen
            // corners map to the world limits of plus or minus 15 and 11.
            Vector2 cursor = new Vector2((mouse.X - 400) / 400.0f * 15 * zoom, (300 - mouse.Y) / 300.0f * 11 * zoom);
            bool leftDown = mouse.LeftButton == ButtonState.Pressed;
            // A grab happens only on the frame the left button goes down. If boxAt returns null,
            // held stays null, and a new press is needed.
            if (held == null && leftDown && lastMouse.LeftButton == ButtonState.Released)
            {
                held = boxAt(cursor);
            }
            else if (held != null && !leftDown)
            {
                release();
            }
            // With a box held, right-clicking another box toggles its link and its white
            // highlight, and right-clicking the held box does nothing. Right-clicking empty space
            // away from the castle spawns a box, held or not.
            if (mouse.RightButton == ButtonState.Pressed && lastMouse.RightButton == ButtonState.Released)
            {
                Box other = boxAt(cursor);
                if (held != null && other != null && other != held)
                {
                    bool attached = held.getBoxesFromAttached().Contains(other);
                    if (attached)
                    {
                        held.removeAttached(other);
                    }
                    else
                    {
                        held.addAttached(other);
                    }
                    select(other, !attached);
                }
                else if (other == null && !within(castle, cursor, castle.getSize()))
                {
                    FXInstance sound = fx.MakeNewInstance();
                    // For example, NextDouble 0.5 gives 0.5 + 0.5 * 1.5 = 1.25, and the upper end
                    // 2 is never reached. The same sound instance goes to the box and into the
                    // dictionary, so it can be removed later.
                    boxes.Add(newBox(cursor, 0.5f + (float)rand.NextDouble() * (maxMass - 0.5f), sound), sound);
                }
            }
            lastMouse = mouse;

            // Each tick advances the world by 1/60 s in 10 steps of 1/600 s, whatever time the
            // frame really took.
            for (int i = 0; i < substeps; i++)
            {
                if (held != null)
                {
                    // This is called inside the substep loop, so the pull toward the cursor and
                    // the attached boxes are set again before every world.update.
                    held.createExternalSpringOnBox(cursor, Vector2.Zero, 400 * held.getMass(), 0);
                    held.updateAttached();
                }
                world.update(1.0f / 60 / substeps);
            }
            if (held != null)
            {
                // This is set after stepping and before applyRules, so a merge can already see the
                // box as dragged on the frame it is grabbed.
                held.setDragged(true, true);
            }
            applyRules();
        }

        static bool within(Box b, Vector2 p, float reach)
        {
            // A square test, not a circle: with reach 1, a point at offset (0.9, 0.9) counts as
            // within.
            Vector2 d = p - b.getCenter();
            return Math.Abs(d.X) < reach && Math.Abs(d.Y) < reach;
        }

        Box boxAt(Vector2 p)
        {
            // Boxes sinking into the castle cannot be picked. If boxes overlap, the first in the
            // dictionary's enumeration wins.
            return boxes.Keys.FirstOrDefault(b => !feeding.ContainsKey(b) && within(b, p, b.getSize()));
        }

        void select(Box b, bool on)
        {
            b.setSelected(on);
            // Turning it on paints the box white; turning it off restores the box's own colour
            // from getColor.
            b.setColor(on ? Color.White : b.getColor());
        }

        /// <summary>
        /// Drops the held box and those attached to it; each one still in play that touches the castle is
        /// fed to it.
        /// </summary>
        void release()
        {
            List<Box> dropped = held.getBoxesFromAttached();
            foreach (Box b in dropped)
            {
                // Only the attached boxes are deselected here: held is added to the list
                // afterwards and was never selected.
                select(b, false);
            }
            dropped.Add(held);
            foreach (Box b in dropped)
            {
                b.setDragged(false, false);
                // Only the first four point masses are tested, against the castle's reach plus
                // 0.2.
                if (!b.toDelete() &&
                    Enumerable.Range(0, 4).Any(i => within(castle, b.getBody().getPointMass(i).Position, castle.getSize() + 0.2f)))
                {
                    // Out of the world, so that it can sink into the castle.
                    world.removeBody(b.getBody());
                    // The counter starts at 0, and applyRules raises it to 1 in this same tick.
                    feeding[b] = 0;
                }
            }
            held.clearAttached();
            held = null;
        }

        List<Box> live()
        {
            // Returns a fresh list, so callers can mark boxes while going through it.
            return boxes.Keys.Where(b => !b.toDelete() && !feeding.ContainsKey(b)).ToList();
        }

        /// <summary>
        /// Merges, feeding the castle, boxes turned inside out, then removal of boxes marked for deletion.
        /// </summary>
        void applyRules()
        {
            foreach (Box b in live())
            {
                Box[] block;
                // live() is taken anew for each box, so boxes marked by an earlier merge in this
                // pass are out of reach. A block merges only once at least one of its boxes has
                // been dragged.
                if (!b.toDelete() && b.mergeSquare(out block, live()) && block.Any(m => m.beenDragged()))
                {
                    // The kept box is scaled to twice its size, so a size 1 box becomes size 2.
                    block[0].setScale(block[0].getSize() * 2);
                    foreach (Box m in block.Skip(1))
                    {
                        m.markForDeletion();
                    }
                }
            }

            // ToList takes a snapshot, because entries are updated and removed inside the loop.
            foreach (Box b in feeding.Keys.ToList())
            {
                b.shrinkToMiddle(feedFrames);
                b.setEmotion(2);
                castle.growCenter(4 * b.getMass() / feedFrames);
                // Pre-increment: the first frame makes it 1, so the box finishes on its 30th call.
                // It is marked here and removed further down in this same call.
                if (++feeding[b] == feedFrames)
                {
                    feeding.Remove(b);
                    b.markForDeletion();
                    castle.setScale(castle.getSize());
                    // For example, with castleBuilt 1.0 and size now 1.3, the ground's X scale
                    // grows by 0.3, from 10 to 10.3.
                    ground.setScale(ground.getScale() + new Vector2(castle.getSize() - castleBuilt, 0));
                    castleBuilt = castle.getSize();
                }
            }

            foreach (Box b in boxes.Keys.Where(o => !o.stillOriented()))
            {
                b.markForDeletion();
            }

            // ToList is needed because entries are removed from boxes in the loop. A fed box is
            // already out of the world; World.removeBody removes it from a list, so the second
            // removal finds nothing.
            foreach (Box b in boxes.Keys.Where(o => o.toDelete()).ToList())
            {
                world.removeBody(b.getBody());
                fx.RemoveSoundInstance(boxes[b].Uuid);
                boxes.Remove(b);
                if (b == held)
                {
                    // If the held box goes, its attached boxes are dropped with it through
                    // release.
                    release();
                }
            }
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.CornflowerBlue);
            ground.drawMe(GraphicsDevice, effect);
            // Faces are drawn in one sprite batch after all bodies, so every face sits on top of
            // the bodies. The castle comes last in both passes.
            foreach (Box b in boxes.Keys.Append(castle))
            {
                b.drawBody(GraphicsDevice, effect);
            }
            spriteBatch.Begin();
            ground.drawExpr(spriteBatch, zoom);
            foreach (Box b in boxes.Keys.Append(castle))
            {
                b.drawExpr(spriteBatch, zoom);
            }
            spriteBatch.End();
            base.Draw(gameTime);
        }

        protected override void OnExiting(object sender, ExitingEventArgs args)
        {
            fx.StopAll();
            music.StopAll();
            music.RemoveSoundInstance(musicInstance.Uuid);
            base.OnExiting(sender, args);
        }
    }
}
